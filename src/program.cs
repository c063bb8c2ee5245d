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

            // The libraries are looked for beside the executable, wherever it is started from.
            if (!File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "oAuthLib.dll")))
            {
                MessageBox.Show("oAuthLib.dllがありません。", "WNTwit Boot Error!");
                return;
            }
            if (!File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PhraxTLib.dll")))
            {
                MessageBox.Show("PhraxTLib.dllがありません。", "WNTwit Boot Error!");
                return;
            }
            if (!File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "C1.Win.C1FlexGrid.2.dll")))
            {
                MessageBox.Show("C1.Win.C1FlexGrid.2.dllがありません。", "WNTwit Boot Error!");
                return;
            }
            if (!File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Newtonsoft.Json.dll")))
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
