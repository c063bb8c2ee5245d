// Stand-in for PhraxTLib.dll, an outside library of the original program.
// Nothing in the code calls it; Program.Main only checks that the file is there, so this
// assembly holds no types.
