/*
 * Drives the timeline mail feature against a local SMTP listener. A status pushed through the
 * stream handler with mail sending on should reach the listener. A send to a closed port should
 * turn the option off and report it. SMTP AUTH should never be sent without TLS. Each test builds
 * an App whose settings aim the mailer at localhost and the chosen port, while the Smtp helper
 * records every line it receives and sets Done once its one session ends.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace NorsaTec.Tests
{
    public class MailTests
    {
        /// <summary>A one-connection SMTP listener that keeps what it was sent.</summary>
        sealed class Smtp
        {
            /// <summary>
            /// Port 0 lets the OS pick a free loopback port, which Port reads back after Start.
            /// </summary>
            readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            public readonly StringBuilder Log = new StringBuilder();
            public readonly ManualResetEvent Done = new ManualResetEvent(false);

            /// <summary>
            /// Listening starts before the constructor returns, so a client that connects right
            /// after construction is queued even if Serve has not reached AcceptTcpClient yet. The
            /// thread is background so a test that never connects does not keep the process alive.
            /// </summary>
            public Smtp()
            {
                listener.Start();
                new Thread(Serve) { IsBackground = true }.Start();
            }

            public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

            /// <summary>
            /// Serves exactly one connection, then stops the listener and sets Done; Log is
            /// appended from this thread only.
            /// </summary>
            void Serve()
            {
                using (TcpClient c = listener.AcceptTcpClient())
                using (NetworkStream ns = c.GetStream())
                {
                    StreamReader r = new StreamReader(ns);
                    StreamWriter w = new StreamWriter(ns) { AutoFlush = true, NewLine = "\r\n" };
                    // The greeting goes out first because an SMTP client waits for 220 before
                    // sending EHLO.
                    w.WriteLine("220 test");
                    bool data = false;
                    // Every received line is logged before it is answered, body lines included, so
                    // tests can search headers and text in Log. EHLO gets a multi-line reply that
                    // advertises AUTH LOGIN PLAIN, so a client willing to authenticate in clear
                    // text would have the chance to.
                    for (string line; (line = r.ReadLine()) != null; )
                    {
                        Log.AppendLine(line);
                        if (data)
                        {
                            // Inside DATA a lone dot ends the message: "Subject: new tweets",
                            // "mail me this", "." keeps DATA mode for two lines and then sends one
                            // 250.
                            data = line != ".";
                            if (!data)
                                w.WriteLine("250 ok");
                        }
                        else if (line.StartsWith("DATA"))
                        {
                            data = true;
                            w.WriteLine("354 go on");
                        }
                        else if (line.StartsWith("EHLO"))
                            w.Write("250-ok\r\n250 AUTH LOGIN PLAIN\r\n");
                        else if (line.StartsWith("QUIT"))
                        {
                            w.WriteLine("221 bye");
                            // Leaving the loop after QUIT ends both using blocks, so the
                            // connection is closed before Done is set.
                            break;
                        }
                        else
                            w.WriteLine("250 ok");
                    }
                }
                listener.Stop();
                Done.Set();
            }
        }

        /// <summary>
        /// Builds an App with mail on for new timeline rows and SMTP aimed at localhost:port; setup
        /// runs last so a test can add to or override these fields.
        /// </summary>
        static App MailApp(int port, Action<Setting> setup = null)
        {
            return new App(s =>
            {
                s.useMailSendTimeLine = true;
                s.smtpServer = "localhost";
                s.smtpServerPort = port;
                s.mailSendTo = "to@example.com";
                s.fromAddr = "from@example.com";
                s.mailMessageTitle = "new tweets";
                if (setup != null)
                    setup(s);
            });
        }

        [Fact]
        public void NewHomeRowIsMailed()
        {
            Smtp smtp = new Smtp();
            using (App app = MailApp(smtp.Port))
            {
                // The line carries the app's current connection token, so it is taken as live;
                // status id 20 is not used by the other tests.
                app.Call("otw_StreamLine", app.Get<Guid>("connectToken"), TimelineTests.StatusJson(20, "bob", "mail me this"));
                // Done is set only after QUIT or a disconnect, so the whole message is in Log by
                // then; the 20 second wait bounds a hang.
                Assert.True(smtp.Done.WaitOne(20000));
                string log = smtp.Log.ToString();
                Assert.Contains("RCPT TO:<to@example.com>", log);
                Assert.Contains("Subject: new tweets", log);
                Assert.Contains("mail me this", log);
            }
        }

        [Fact]
        public void FailedSendUnchecksTheMailOptions()
        {
            // Starting and then stopping a listener gives a port that was just free and now has no
            // listener, so the mailer's connect fails.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            using (App app = MailApp(port))
            {
                app.Call("otw_StreamLine", app.Get<Guid>("connectToken"), TimelineTests.StatusJson(21, "bob", "cannot be mailed"));
                // The failure is seen on the UI: the mail checkbox clears, the setting flag turns
                // off and the status label shows the failure text.
                Assert.True(app.Until(() => !app.Get<CheckBox>("useTLMail").Checked, 30000));
                Assert.False(app.Setting.useMailSendTimeLine);
                Assert.Equal("メール送信失敗。送信を解除しました", app.Get<ToolStripStatusLabel>("toolStripStatusLabel1").Text);
            }
        }

        [Fact]
        public void SmtpAuthIsNotSentWithoutTls()
        {
            Smtp smtp = new Smtp();
            using (App app = MailApp(smtp.Port, s => { s.useSmtpAuth = true; s.smtpUser = "me"; s.smtpPass = "secret"; }))
            {
                app.Call("otw_StreamLine", app.Get<Guid>("connectToken"), TimelineTests.StatusJson(22, "bob", "no clear password"));
                // The listener would accept AUTH, but no TLS is negotiated; the test waits for the
                // send to end in failure, seen as the checkbox clearing, before reading Log.
                Assert.True(app.Until(() => !app.Get<CheckBox>("useTLMail").Checked, 30000));
                Assert.DoesNotContain("AUTH", smtp.Log.ToString());
            }
        }
    }
}
