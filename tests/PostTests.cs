/*
 * Exercises posting and the tweet context menu against the test server: posting and replying from
 * the text box, favouriting, retweeting, block and unblock, unfollowing and the URL shortener
 * round trip. Results are checked in the server's XML timelines and friendship state, not only on
 * the UI. The menu actions need a right click on the grid's first row beforehand to set the target
 * name.
 */
using System;
using System.Windows.Forms;
using C1.Win.C1FlexGrid;
using Xunit;

namespace NorsaTec.Tests
{
    public class PostTests
    {
        [Fact]
        public void PostAndReplyThroughButton1_ReachTheServer()
        {
            Members alice = App.SignIn("alice");
            using (App app = App.As(alice))
            {
                app.Ui(() => app.Get<TextBox>("textBox1").Text = "first post & more");
                app.Call("button1_Click", null, EventArgs.Empty);
                // A successful post clears the text box.
                Assert.Equal("", app.Get<TextBox>("textBox1").Text);
                string home = App.Api(alice, "statuses/home_timeline.xml");
                // The & typed in the box comes back as &amp; in the XML, so the text was stored
                // once and not encoded twice.
                Assert.Contains("<text>first post &amp; more</text>", home);
                // The newest status comes first in the home XML, so this takes the id of the post
                // just made as the reply target.
                string id = System.Text.RegularExpressions.Regex.Match(home, "<status><created_at>[^<]*</created_at><id>(\\d+)</id>").Groups[1].Value;

                // tmpName and tmpId are set here in place of a grid selection, so res_Click starts
                // a reply to the first post.
                app.Set("tmpName", alice.screen_name);
                app.Set("tmpId", id);
                app.Call("res_Click", null, EventArgs.Empty);
                // += keeps what res_Click put in the box and appends the reply text.
                app.Ui(() => app.Get<TextBox>("textBox1").Text += "a reply");
                app.Call("button1_Click", null, EventArgs.Empty);
                Assert.Contains("<in_reply_to_status_id>" + id + "</in_reply_to_status_id>", App.Api(alice, "statuses/home_timeline.xml?count=1"));

                // Nothing is posted from an empty box.
                app.Call("button1_Click", null, EventArgs.Empty);
                // Exactly two statuses, the first post and the reply, show that the click on the
                // empty box posted nothing.
                Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(App.Api(alice, "statuses/home_timeline.xml"), "<status>").Count);
            }
        }

        /// <summary>
        /// A right mouse-up at 40,25 inside the grid selects its first data row as the menu target,
        /// which sets tmpName as the next test checks.
        /// </summary>
        static void RightClickFirstRow(App app)
        {
            C1FlexGrid grid = app.Get<C1FlexGrid>("dataGridView1");
            app.Call("dataGridView1_MouseUp", grid, new MouseEventArgs(MouseButtons.Right, 1, 40, 25, 0));
        }

        [Fact]
        public void TweetMenu_FavouriteToggles_AndFollowStateComesFromTheServer()
        {
            Members alice = App.SignIn("alice"), bob = App.SignIn("bob");
            App.Api(alice, "friendships/create.xml", "screen_name=" + bob.screen_name);
            App.Api(bob, "statuses/update.xml", "status=like me");
            using (App app = App.As(alice))
            {
                // Waits for the one status by the followed user to arrive in Home.
                Assert.True(app.Until(() => app.Get<System.Data.DataTable>("timelineDt").Rows.Count == 1));
                RightClickFirstRow(app);
                Assert.Equal(bob.screen_name, app.Get<string>("tmpName"));
                // The follow item's text follows the server's relation and is filled in
                // asynchronously, hence Until; the follow made above gives the unfollow label.
                Assert.True(app.Until(() => app.Get<ToolStripMenuItem>("followItem").Text == "フォロー解除する"));

                // Two clicks toggle the favourite on and then off, each checked on the server.
                app.Call("fab_Click", null, EventArgs.Empty);
                Assert.Contains("<favorited>true</favorited>", App.Api(alice, "statuses/home_timeline.xml"));
                app.Call("fab_Click", null, EventArgs.Empty);
                Assert.Contains("<favorited>false</favorited>", App.Api(alice, "statuses/home_timeline.xml"));

                app.Call("ret1_Click", null, EventArgs.Empty);
                Assert.Contains("<retweeted_status>", App.Api(alice, "statuses/user_timeline.xml?include_rts=true&screen_name=" + alice.screen_name));
                // Items 9 and 10 of the tweet menu are reached by index; the server's blocking
                // flag after each click shows the first blocks and the second unblocks.
                app.Ui(() => app.Get<ContextMenuStrip>("tmpStrip").Items[9].PerformClick());
                string rel = "friendships/show.xml?source_screen_name=" + alice.screen_name + "&target_screen_name=" + bob.screen_name;
                Assert.Contains("<blocking>true</blocking>", App.Api(alice, rel));
                app.Ui(() => app.Get<ContextMenuStrip>("tmpStrip").Items[10].PerformClick());
                Assert.Contains("<blocking>false</blocking>", App.Api(alice, rel));
                // The follow is created again so that followItem_Click has a follow to undo.
                App.Api(alice, "friendships/create.xml", "screen_name=" + bob.screen_name);

                app.Call("followItem_Click", null, EventArgs.Empty);
                Assert.Contains("<followed_by>false</followed_by>", App.Api(alice, rel));
                RightClickFirstRow(app);
                // A fresh right click reads the relation again, and the item now shows the follow
                // label.
                Assert.True(app.Until(() => app.Get<ToolStripMenuItem>("followItem").Text == "フォローする"));
            }
        }

        [Fact]
        public void ShortenedUrlResolvesBackToTheLongOne()
        {
            using (App app = new App())
            {
                string longUrl = "http://example.com/a/rather/long/path?with=query";
                app.Ui(() => app.Get<TextBox>("textBox1").Text = "see " + longUrl + " now");
                // changeShortUrl replaces the long URL in place, and the next assert checks that
                // the text around it is kept.
                app.Call("changeShortUrl");
                string text = app.Get<TextBox>("textBox1").Text;
                string shortUrl = System.Text.RegularExpressions.Regex.Match(text, "http://tools.example/s/\\S+").Value;
                Assert.Equal("see " + shortUrl + " now", text);
                // getRealUrl maps the short form back to the long one, closing the round trip.
                Assert.Equal(longUrl, app.Call("getRealUrl", shortUrl));
            }
        }
    }
}
