/*
 * Covers search tabs, which run user, keyword and following searches into their own tabTimeLine
 * tables: paging with More, auto reload, empty or failing terms, and saved tabs across restarts.
 * The helpers open a tab through the add-tab menu, set its kind and term on the UI thread, run
 * getTline with a request type and wait for an exact row count. The tests set tlCount to 2 so that
 * three posts span two pages.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace NorsaTec.Tests
{
    public class SearchTabTests
    {
        /// <summary>
        /// kind is the combo index; the tests below use 0 with a user name, 1 with a keyword and 2
        /// with a user whose follows are listed.
        /// </summary>
        static SearchTab NewTab(App app, int kind, string term)
        {
            SearchTab st = null;
            app.Ui(() =>
            {
                app.Call("AddTabToolStripMenuItem_Click", null, EventArgs.Empty);
                // The tab just added becomes the selected one, which is how it is found.
                st = (SearchTab)app.Get<TabControl>("tabControl4").SelectedTab;
                st.comboBox2.SelectedIndex = kind;
                st.textBox3.Text = term;
            });
            return st;
        }

        static string[] Search(App app, SearchTab st, int type, int rows)
        {
            app.Call("getTline", type);
            // Waits until the table exists and holds exactly that many rows; the "name status"
            // strings are sorted so the order of arrival does not matter.
            Assert.True(app.Until(() => st.tabTimeLine != null && st.tabTimeLine.Rows.Count == rows));
            return (string[])app.Form.Invoke(new Func<string[]>(() => st.tabTimeLine.Rows.Cast<System.Data.DataRow>().Select(r => r["ScreenName"] + " " + r["Status"]).OrderBy(x => x).ToArray()));
        }

        /// <summary>
        /// The right click on the tab's own grid makes it the menu target. tabTimeLine is set to
        /// null before mimore_Click, so a later wait only passes once a new table holding just the
        /// next page exists.
        /// </summary>
        static void More(App app, SearchTab st)
        {
            app.Call("dataGridView1_MouseUp", st.dataGridView3, new MouseEventArgs(MouseButtons.Right, 1, 40, 25, 0));
            app.Ui(() => st.tabTimeLine = null);
            app.Call("mimore_Click", null, EventArgs.Empty);
        }

        [Fact]
        public void UserTimeline_MoreReadsOlderByMaxId_AndEmptyTermIsRefused()
        {
            Members alice = App.SignIn("alice"), bob = App.SignIn("bob");
            for (int i = 1; i <= 3; i++)
                App.Api(bob, "statuses/update.xml", "status=post " + i);
            using (App app = App.As(alice, s => s.tlCount = 2))
            {
                NewTab(app, 0, "@");
                // A bare "@" names no user and is refused with an error dialog.
                app.Call("getTline", 9);
                Assert.Contains("エラー", app.Dialogs);

                // A tab whose first read failed reloads without rows to compare.
                SearchTab none = NewTab(app, 0, "@nosuchuser");
                app.Call("getTline", 9);
                // The failed read leaves this tab with no rows, and calling its auto reload must
                // not throw.
                Assert.True(app.Until(() => app.Get<ToolStripStatusLabel>("toolStripStatusLabel2").Text == "取得に失敗しました"));
                app.Call("st_AutoReloadEvent", none);

                SearchTab st = NewTab(app, 0, "@" + bob.screen_name);
                string b = bob.screen_name + " ";
                // With tlCount 2 the first read gets the two newest posts, 2 and 3; More then
                // reads below the oldest id shown and gets post 1 alone.
                Assert.Equal(new[] { b + "post 2", b + "post 3" }, Search(app, st, 9, 2));
                More(app, st);
                Assert.True(app.Until(() => st.tabTimeLine != null && st.tabTimeLine.Rows.Count == 1));
                Assert.Equal("post 1", st.tabTimeLine.Rows[0]["Status"]);

                // The tab's own auto reload adds what is newer than its rows, even when another tab searched last.
                Search(app, NewTab(app, 0, bob.screen_name), 9, 2);
                App.Api(bob, "statuses/update.xml", "status=post 4");
                app.Call("st_AutoReloadEvent", st);
                // The table held only post 1; the reload fetches at most tlCount = 2 newer posts,
                // the newest ones, 3 and 4, so post 2 is skipped and three rows remain.
                Assert.True(app.Until(() => st.tabTimeLine.Rows.Count == 3));
                Assert.Equal(new[] { b + "post 1", b + "post 3", b + "post 4" }, Search(app, st, 11, 3));
            }
        }

        [Fact]
        public void FollowingPagesByCursor_AndKeywordSearchByPage()
        {
            Members alice = App.SignIn("alice");
            // Three separate users are signed in from the same base name.
            Members[] friends = { App.SignIn("f"), App.SignIn("f"), App.SignIn("f") };
            // A random keyword keeps the search from matching posts made by other tests.
            string word = "kw" + Guid.NewGuid().ToString("N").Substring(0, 8);
            foreach (Members f in friends)
            {
                App.Api(alice, "friendships/create.xml", "screen_name=" + f.screen_name);
                App.Api(f, "statuses/update.xml", "status=" + word + " by " + f.screen_name);
            }
            using (App app = App.As(alice, s => s.tlCount = 2))
            {
                SearchTab st = NewTab(app, 2, alice.screen_name);
                string[] first = Search(app, st, 9, 2);
                // Following is paged by cursor: after two of the three friends, moreCursor is "2".
                Assert.Equal("2", st.moreCursor);
                More(app, st);
                Assert.True(app.Until(() => st.tabTimeLine != null && st.tabTimeLine.Rows.Count == 1));
                string[] all = first.Concat(new[] { st.tabTimeLine.Rows[0]["ScreenName"] + " " + st.tabTimeLine.Rows[0]["Status"] }).ToArray();
                // The two pages together list each friend exactly once.
                Assert.Equal(friends.Select(f => f.screen_name + " " + word + " by " + f.screen_name).OrderBy(x => x), all.OrderBy(x => x));

                SearchTab sc = NewTab(app, 1, word);
                Assert.Equal(2, Search(app, sc, 9, 2).Length);
                More(app, sc);
                Assert.True(app.Until(() => sc.tabTimeLine != null && sc.tabTimeLine.Rows.Count == 1));
                // Keyword results come newest first, so page 2 holds the post of the first friend,
                // written earliest.
                Assert.Equal(friends[0].screen_name, sc.tabTimeLine.Rows[0]["ScreenName"]);

                // An auto reload starts again from page 1, so More reads page 2 again.
                app.Call("st_AutoReloadEvent", sc);
                Assert.True(app.Until(() => sc.tabTimeLine.Rows.Count == 2));
                More(app, sc);
                Assert.True(app.Until(() => sc.tabTimeLine != null && sc.tabTimeLine.Rows.Count == 1));
            }
        }

        static SearchTab[] Tabs(App app)
        {
            return (SearchTab[])app.Form.Invoke(new Func<SearchTab[]>(() => app.Get<TabControl>("tabControl4").TabPages.OfType<SearchTab>().ToArray()));
        }

        [Fact]
        public void SavedTabsComeBackAfterRestart_AndCloseAllWithYesUnsavesThem()
        {
            Members alice = App.SignIn("alice");
            string word = "kw" + Guid.NewGuid().ToString("N").Substring(0, 8);
            App.Api(alice, "statuses/update.xml", "status=" + word);
            using (App app = App.As(alice))
            {
                NewTab(app, 1, word);
                // Each save acts on the selected tab, first the keyword tab and then the user tab.
                app.Call("TabSaveToolStripMenuItem_Click", null, EventArgs.Empty);
                NewTab(app, 0, alice.screen_name);
                app.Call("TabSaveToolStripMenuItem_Click", null, EventArgs.Empty);
            }
            // keepSettings starts from the saved settings, so both tabs come back.
            using (App app = new App(keepSettings: true))
            {
                SearchTab st = Tabs(app).Single(t => t.comboBox2.SelectedIndex == 1);
                Assert.Equal(2, Tabs(app).Length);
                Assert.True(st.SavedTab);
                // The restored keyword tab runs its search by itself and finds the one post.
                Assert.True(app.Until(() => st.tabTimeLine != null && st.tabTimeLine.Rows.Count == 1));
                Assert.Equal(word, st.tabTimeLine.Rows[0]["Status"]);

                // Answer is the reply given to the confirm dialog that closing all tabs raises.
                app.Answer = DialogResult.Yes;
                app.Call("UnLoadTabToolStripMenuItem_Click", null, EventArgs.Empty);
                Assert.Empty(Tabs(app));
            }
            // Answering Yes also removed the tabs from the saved settings, so a further restart
            // shows none.
            using (App app = new App(keepSettings: true))
                Assert.Empty(Tabs(app));
        }
    }
}
