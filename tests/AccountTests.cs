/*
 * Drives the main form through account sign-in. An empty PIN must raise an error dialog and add no
 * account. A PIN obtained for the request token that button2_Click started must then add a Members
 * entry with the chosen name, and leaving Settings must make that entry the current account.
 */
using System;
using System.Collections;
using System.Net;
using System.Windows.Forms;
using oAuthLib;
using Xunit;

namespace NorsaTec.Tests
{
    public class AccountTests
    {
        [Fact]
        public void AccountIsAddedByPin_EmptyPinIsRefused_AndLeavingSettingsSignsIn()
        {
            using (App app = new App(s => s.openBrowser = "true"))
            {
                app.Call("button3_Click", null, EventArgs.Empty);
                Assert.Contains("エラー", app.Dialogs);
                Assert.Empty(app.Get<ArrayList>("UserList"));

                app.Call("button2_Click", null, EventArgs.Empty);
                string token = ((oAuthTwitter)App.Field(app.Form, "authOtw")).Token;
                string name = "carol" + Guid.NewGuid().ToString("N").Substring(0, 6);
                // The PIN comes from fetching the authorize page for the form's request token, and
                // the random suffix gives each run a fresh name.
                string pin = new WebClient().DownloadString("http://api.twitter.com/oauth/authorize?oauth_token=" + token + "&screen_name=" + name);
                app.Ui(() => app.Get<TextBox>("textBox2").Text = pin);
                app.Call("button3_Click", null, EventArgs.Empty);
                Members m = (Members)app.Get<ArrayList>("UserList")[0];
                Assert.Equal(name, m.screen_name);
                Assert.Contains("<screen_name>" + name + "</screen_name>", App.Api(m, "users/show.xml?screen_name=" + name));

                // Index 3 is the Settings tab in the designer's order, and switching from it back
                // to Home is what must set curName and curToken.
                app.Ui(() => app.Get<TabControl>("tabControl4").SelectedIndex = 3);
                app.Ui(() => app.Get<TabControl>("tabControl4").SelectedIndex = 0);
                Assert.Equal(name, app.Get<string>("curName"));
                Assert.Equal(m.token, app.Get<string>("curToken"));
            }
        }
    }
}
