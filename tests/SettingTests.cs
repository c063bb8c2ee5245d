/*
 * Checks that settings survive a save and reload with secrets kept out of the plain file, how the
 * mail time window is parsed, and that deleting a status by id moves its row to the deleted table.
 * The first test fills fields through the UI, lets disposal write setting.xml and reloads it with
 * keepSettings.
 */
using System;
using System.Data;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace NorsaTec.Tests
{
    public class SettingTests
    {
        [Fact]
        public void SettingsComeBackAfterSaveAndLoad_SecretsEncrypted()
        {
            using (App app = new App())
            {
                app.Ui(() =>
                {
                    // The quote and @ in the password test that special characters survive the
                    // round trip.
                    app.Get<TextBox>("passwordText").Text = "p@ss'word";
                    app.Get<CheckBox>("chkLogWrite").Checked = true;
                    app.Get<System.Collections.ArrayList>("UserList").Add(new Members { screen_name = "alice", token = "tok-123", tokensecret = "sec-456" });
                });
            }
            // Disposing the first app wrote setting.xml; neither the password nor either token
            // part may appear in it verbatim.
            string xml = File.ReadAllText(Path.Combine(App.Dir, "setting.xml"));
            Assert.DoesNotContain("p@ss'word", xml);
            Assert.DoesNotContain("tok-123", xml);
            Assert.DoesNotContain("sec-456", xml);
            using (App app = new App(keepSettings: true))
            {
                Setting s = app.Setting;
                Assert.Equal("p@ss'word", s.smtpPass);
                Assert.Equal("tok-123", s.memberCollection[0].token);
                Assert.Equal("sec-456", s.memberCollection[0].tokensecret);
                Assert.True(app.Get<CheckBox>("chkLogWrite").Checked);
                Assert.Equal("p@ss'word", app.Get<TextBox>("passwordText").Text);
            }
        }

        [Fact]
        public void CheckMailTime_InsideOutsideAndMalformed()
        {
            using (App app = new App())
            {
                DateTime now = DateTime.Now;
                // check sets mailSendTime on the UI thread and returns what checkMailTime answers
                // for the current clock.
                Func<string, bool> check = t => { app.Ui(() => app.Setting.mailSendTime = t); return (bool)app.Call("checkMailTime"); };
                // A window that starts and ends at the current minute counts as inside; at 14:05
                // it is "14:5-14:5", since the minute is not padded.
                string inside = string.Format("{0}:{1}-{0}:{1}", now.Hour, now.Minute);
                // Two hours ahead wraps with % 24, e.g. hour 23 gives 1, so "1:00-1:59" cannot
                // contain now.
                int other = (now.Hour + 2) % 24;
                string outside = string.Format("{0}:00-{0}:59", other);
                // A minute change between the two reads would only move "inside"; retry once.
                Assert.True(check(inside) || check(string.Format("{0}:{1}-{0}:{1}", DateTime.Now.Hour, DateTime.Now.Minute)));
                Assert.False(check(outside));
                // Windows are joined by "/", and a match in any one of them is enough.
                Assert.True(check(outside + "/" + inside) || check(outside + "/" + string.Format("{0}:{1}-{0}:{1}", DateTime.Now.Hour, DateTime.Now.Minute)));
                // A window that cannot be parsed, and an empty setting, both allow sending.
                Assert.True(check("xx:00-yy:00"));
                Assert.True(check(""));
            }
        }

        [Fact]
        public void DeleteRow2_WithQuoteInId_MovesRowToDeletedStatus()
        {
            using (App app = new App())
            {
                DataTable home = app.Get<DataTable>("timelineDt");
                // The decimal 42 is the row's id, matched below by the string "42".
                app.Ui(() => home.Rows.Add(null, "bob", "hello", DateTime.Now, "1", 42m, "Bob", "", false, false, "", "", "", ""));
                // The quote stays inside the literal: no other row is matched.
                Assert.ThrowsAny<Exception>(() => app.Call("deleteRow2", home, "1' OR Id > '0"));
                // The call with the quoted id threw and matched nothing, so the row is still
                // there.
                Assert.Equal(1, home.Rows.Count);
                app.Call("deleteRow2", home, "42");
                Assert.Equal(0, home.Rows.Count);
                DataTable deleted = app.Get<DataTable>("deletedStatus");
                // The row deleted by id 42 reappears in deletedStatus with its text.
                Assert.Equal("hello", deleted.Rows[0]["Status"]);
            }
        }
    }
}
