using System;
using System.Windows.Forms;
using System.IO;

namespace NorsaTec
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Both calls must come before any window is created, because
            // SetCompatibleTextRenderingDefault throws once one exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // These checks use relative paths, which resolve against the working directory rather
            // than the executable's folder.
            if (!File.Exists("oAuthLib.dll"))
            {
                MessageBox.Show("oAuthLib.dllがありません。", "WNTwit Boot Error!");
                return;
            }
            if (!File.Exists("PhraxTLib.dll"))
            {
                MessageBox.Show("PhraxTLib.dllがありません。", "WNTwit Boot Error!");
                return;
            }
            if (!File.Exists("C1.Win.C1FlexGrid.2.dll"))
            {
                MessageBox.Show("C1.Win.C1FlexGrid.2.dllがありません。", "WNTwit Boot Error!");
                return;
            }
            if (!File.Exists("Newtonsoft.Json.dll"))
            {
                MessageBox.Show("Newtonsoft.Json.dllがありません。", "WNTwit Boot Error!");
                return;
            }
            Run();
        }

        /// <summary>
        /// The form is created in its own method, because Mono loads the types of the form's fields
        /// (oAuthLib, C1FlexGrid) when it compiles the method that creates the form.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void Run()
        {
            Application.Run(new MainForm());
        }
    }
}
