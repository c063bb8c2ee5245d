/*
 * Checks how statuses reach the home, mentions and deleted tables: the fetch at sign-in, stream
 * lines with and without the current connection token, pausing, delete notices, NG words and
 * trimming to the log limit. StatusJson and Rows are shared helpers that the mail tests use too.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace NorsaTec.Tests
{
    public class TimelineTests
    {
        /// <summary>
        /// Builds a minimal stream status; text and name are inserted unescaped, so they must not
        /// contain quotes or backslashes, and id is written both as a number and as id_str.
        /// </summary>
        internal static string StatusJson(decimal id, string name, string text)
        {
            return "{\"created_at\":\"Tue Apr 07 22:52:51 +0000 2009\",\"id\":" + id + ",\"id_str\":\"" + id + "\",\"text\":\"" + text
                + "\",\"source\":\"web\",\"favorited\":false,\"user\":{\"id\":7,\"id_str\":\"7\",\"name\":\"" + name + "\",\"screen_name\":\"" + name
                + "\",\"profile_image_url\":\"http://a0.twimg.com/profile_images/7/icon_normal.png\"}}";
        }

        /// <summary>
        /// Reads, on the UI thread, the rows of the named table whose Status contains text; an
        /// empty text matches every row.
        /// </summary>
        internal static DataRow[] Rows(App app, string table, string text)
        {
            return (DataRow[])app.Form.Invoke(new Func<DataRow[]>(() => app.Get<DataTable>(table).Rows.Cast<DataRow>().Where(r => r["Status"].ToString().Contains(text)).ToArray()));
        }

        [Fact]
        public void HomeAndMentionsAreFetchedAtSignIn()
        {
            Members alice = App.SignIn("alice"), bob = App.SignIn("bob");
            App.Api(alice, "friendships/create.xml", "screen_name=" + bob.screen_name);
            App.Api(bob, "statuses/update.xml", "status=hello from bob");
            App.Api(bob, "statuses/update.xml", "status=%40" + alice.screen_name + " are you there");
            using (App app = App.As(alice))
            {
                Assert.True(app.Until(() => Rows(app, "timelineDt", "hello from bob").Length == 1));
                DataRow r = Rows(app, "timelineDt", "hello from bob")[0];
                Assert.Equal(bob.screen_name, r["ScreenName"]);
                Assert.NotEqual(DBNull.Value, r["IC"]);
                // Time is compared with local now, so a fresh post must be stored in local time.
                Assert.True(DateTime.Now - (DateTime)r["Time"] < TimeSpan.FromMinutes(5));
                Assert.True(app.Until(() => Rows(app, "timelineMn", "are you there").Length == 1));
                // Mentions hold only posts that name the user, not the plain home post.
                Assert.Empty(Rows(app, "timelineMn", "hello from bob"));
            }
        }

        [Fact]
        public void StreamAddsRowsAndDeleteNoticeMovesRowToDeleted()
        {
            string logs = System.IO.Path.Combine(App.Dir, "testlog");
            using (App app = new App(s => { s.logWrite = true; s.logDirectory = logs; }))
            {
                Guid key = app.Get<Guid>("connectToken");
                // curName "me" makes "@me" a mention, so the line goes to both Home and Mentions.
                app.Set("curName", "me");
                // A line with a token other than connectToken comes from an old connection and is
                // ignored.
                app.Call("otw_StreamLine", Guid.NewGuid(), StatusJson(5, "old", "from an old connection"));
                app.Call("otw_StreamLine", key, StatusJson(10, "bob", "hi @me"));
                Assert.Single(Rows(app, "timelineDt", "hi @me"));
                Assert.Single(Rows(app, "timelineMn", "hi @me"));
                Assert.Empty(Rows(app, "timelineDt", "old connection"));
                // With logWrite on, the line is written to a log file named after curName.
                Assert.Contains("hi @me", System.IO.File.ReadAllText(System.IO.Directory.GetFiles(logs, "me_*.log").Single()));

                // Home's pause holds back Home only.
                app.Set("PauseHome", true);
                app.Call("otw_StreamLine", key, StatusJson(11, "bob", "paused @me"));
                Assert.Empty(Rows(app, "timelineDt", "paused @me"));
                Assert.Single(Rows(app, "timelineMn", "paused @me"));

                // The delete notice for id 10 removes the row from both tables and keeps one copy
                // in deletedStatus.
                app.Call("otw_StreamLine", key, "{\"delete\":{\"status\":{\"id\":10,\"id_str\":\"10\",\"user_id\":7,\"user_id_str\":\"7\"}}}");
                Assert.Empty(Rows(app, "timelineDt", "hi @me"));
                Assert.Empty(Rows(app, "timelineMn", "hi @me"));
                Assert.Single(Rows(app, "deletedStatus", "hi @me"));
            }
        }

        [Fact]
        public void NgWordsAreDroppedAndOldestRowsTrimmedPastLogMax()
        {
            // The empty NG word must not match every status, while "spam" drops post 4; with
            // logMaxTL 2, post 1 is trimmed as the oldest and posts 2 and 3 remain.
            using (App app = new App(s => { s.NgWords = new[] { "", "spam" }; s.logMaxTL = 2; }))
            {
                Guid key = app.Get<Guid>("connectToken");
                for (int i = 1; i <= 3; i++)
                    app.Call("otw_StreamLine", key, StatusJson(i, "bob", "post " + i));
                app.Call("otw_StreamLine", key, StatusJson(4, "bob", "buy spam now"));
                string[] left = Rows(app, "timelineDt", "").Select(r => r["Status"].ToString()).OrderBy(x => x).ToArray();
                Assert.Equal(new[] { "post 2", "post 3" }, left);
            }
        }
    }
}
