/*
 * Runs the program's real entry point on an STA thread with the working directory set to the temp
 * folder, to show that start-up does not depend on the current directory and opens the main form.
 * The test polls the open forms, closes the first visible one and expects the entry thread to
 * return.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace NorsaTec.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainStartsTheFormFromAnotherWorkingDirectory()
        {
            // A first run saves useMutex off, so no second-instance check ends the test process.
            new App().Dispose();
            string cwd = Environment.CurrentDirectory;
            // The directory is changed only for start-up and restored in finally whatever happens.
            Environment.CurrentDirectory = Path.GetTempPath();
            Thread main = new Thread(() => typeof(MainForm).Assembly.EntryPoint.Invoke(null, null)) { IsBackground = true };
            main.SetApartmentState(ApartmentState.STA);
            main.Start();
            Form shown = null;
            try
            {
                // Polls every 100 ms for up to 600 tries, about one minute.
                for (int i = 0; i < 600 && shown == null; i++, Thread.Sleep(100))
                {
                    // OpenForms can change while the UI thread creates forms, which throws during
                    // enumeration; that try is simply repeated.
                    try { shown = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible); }
                    catch (InvalidOperationException) { }
                }
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
            }
            Assert.NotNull(shown);
            // The form is closed on its own thread through Invoke, with DialogResult set to OK
            // first for the case of a modal form.
            shown.Invoke(new Action(() => { shown.DialogResult = DialogResult.OK; shown.Close(); }));
            // Closing the form should let the entry point return within ten seconds.
            Assert.True(main.Join(10000));
            Assert.IsType<MainForm>(shown);
        }
    }
}
