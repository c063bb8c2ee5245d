using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using oAuthLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorsaTec.Tests
{
    /// <summary>
    /// The program's own form, on its own UI thread, reaching the stand-in server as its proxy.
    /// Message boxes it shows are answered with Answer and their captions kept in Dialogs.
    /// </summary>
    sealed class App : IDisposable
    {
        const BindingFlags BF = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        /// <summary>
        /// Shared by every App and every test; it stays null until StartServer first runs.
        /// </summary>
        static TwitterServer.Server server;
        /// <summary>
        /// Counts SignIn calls so that names stay distinct: SignIn("bob") twice asks for bob1 and
        /// then bob2, because the pre-increment makes the first value 1.
        /// </summary>
        static int serial;
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        public readonly MainForm Form;
        public readonly List<string> Dialogs = new List<string>();
        public DialogResult Answer = DialogResult.OK;
        readonly Thread ui;

        public static void StartServer()
        {
            // Only the first call starts anything, so the port and the proxy stay the same for the
            // rest of the process.
            if (server != null)
                return;
            // Port 0 lets the system choose a free loopback port, which Port reads back from the
            // listener once Start has bound it.
            server = new TwitterServer.Server(0);
            server.Start();
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + server.Port);
        }

        public App(Action<Setting> setup = null, bool keepSettings = false)
        {
            StartServer();
            // Deleting setting.xml starts each form from default settings; keepSettings leaves
            // whatever file is already in the directory.
            if (!keepSettings)
                File.Delete(Path.Combine(Dir, "setting.xml"));
            // ready is set either when the form is first shown or when building it throws, so the
            // wait below only runs out if the UI thread hangs.
            ManualResetEvent ready = new ManualResetEvent(false);
            MainForm f = null;
            Exception error = null;
            ui = new Thread(() =>
            {
                try
                {
                    f = new MainForm();
                    Setting s = (Setting)Field(f, "settingData");
                    s.useMutex = false;
                    // setup runs after useMutex is cleared, so a test can still change it along
                    // with any other setting.
                    if (setup != null)
                        setup(s);
                    // Runs on the UI thread every 100 ms, which also lets it reach modal dialogs,
                    // because their message loop keeps dispatching the timer.
                    System.Windows.Forms.Timer answer = new System.Windows.Forms.Timer { Interval = 100 };
                    answer.Tick += delegate
                    {
                        // ToArray copies the list first, because setting DialogResult closes a
                        // modal dialog and so changes OpenForms while the loop runs.
                        foreach (Form d in Application.OpenForms.Cast<Form>().Where(d => d != f && d.Visible).ToArray())
                        {
                            // The UI thread adds captions here while the test thread reads them.
                            lock (Dialogs)
                                Dialogs.Add(d.Text);
                            d.DialogResult = Answer;
                        }
                    };
                    answer.Start();
                    f.Shown += delegate { ready.Set(); };
                    Application.Run(f);
                }
                catch (Exception e)
                {
                    error = e;
                    ready.Set();
                }
            });
            // WinForms and its dialogs need a single-threaded apartment on the thread that runs
            // the message loop.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(ready.WaitOne(60000), "form did not start");
            Assert.Null(error);
            Form = f;
        }

        public static object Field(object o, string name)
        {
            return o.GetType().GetField(name, BF).GetValue(o);
        }

        public T Get<T>(string name)
        {
            // The field is read on the UI thread; a name that is not a field of the form makes
            // GetField return null, and GetValue then throws.
            return (T)Form.Invoke(new Func<object>(() => Field(Form, name)));
        }

        public void Set(string name, object value)
        {
            Ui(() => typeof(MainForm).GetField(name, BF).SetValue(Form, value));
        }

        public object Call(string name, params object[] args)
        {
            return Form.Invoke(new Func<object>(() => typeof(MainForm).GetMethod(name, BF).Invoke(Form, args)));
        }

        public void Ui(Action a)
        {
            Form.Invoke(a);
        }

        public Setting Setting
        {
            get { return Get<Setting>("settingData"); }
        }

        /// <summary>Waits until cond holds, checking it on the UI thread.</summary>
        public bool Until(Func<bool> cond, int ms = 60000)
        {
            // Each pass waits about 100 ms, so the default 60000 ms allows 600 checks; an ms below
            // 100 allows no checks and returns false.
            for (int i = 0; i < ms / 100; i++)
            {
                if ((bool)Form.Invoke(cond))
                    return true;
                Thread.Sleep(100);
            }
            return false;
        }

        public void Dispose()
        {
            // Closing the form on its own thread ends Application.Run and so the UI thread; Join
            // then waits up to ten seconds for it.
            Form.Invoke(new Action(Form.Close));
            ui.Join(10000);
        }

        /// <summary>A new account on the stand-in, signed in the way a user does it.</summary>
        public static Members SignIn(string name)
        {
            StartServer();
            oAuthTwitter o = new oAuthTwitter { ConsumerKey = "k", ConsumerSecret = "s" };
            string url = o.AuthorizationLinkGet();
            // The authorize page's body is the PIN, and Trim strips surrounding whitespace such as
            // a line break. The screen_name parameter with the serial picks the new account's
            // name, e.g. "dave3".
            o.AccessTokenGet(new WebClient().DownloadString(url + "&screen_name=" + name + ++serial).Trim());
            return new Members { screen_name = o.ScreenName, token = o.Token, tokensecret = o.TokenSecret };
        }

        /// <summary>A request of the given account, GET or (with post) POST.</summary>
        public static string Api(Members m, string path, string post = null)
        {
            oAuthTwitter o = new oAuthTwitter { ConsumerKey = "k", ConsumerSecret = "s", Token = m.token, TokenSecret = m.tokensecret };
            // path is relative to the /1/ API root; a post body switches the request to a signed
            // POST with that form data.
            return o.oAuthWebRequest(post == null ? oAuthTwitter.Method.GET : oAuthTwitter.Method.POST, "http://api.twitter.com/1/" + path, post);
        }

        /// <summary>A form signed in as the account.</summary>
        public static App As(Members m, Action<Setting> setup = null)
        {
            return new App(s =>
            {
                // A single stored account at index 0 makes the form start signed in as m.
                s.memberCollection = new[] { m };
                s.membersIndex = 0;
                if (setup != null)
                    setup(s);
            });
        }
    }
}
