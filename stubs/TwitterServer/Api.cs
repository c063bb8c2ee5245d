// Stand-in for the Twitter REST API v1 (no longer served): the state in memory (accounts, statuses,
// follows, favourites, blocks, direct messages, lists, short URLs) and the answers computed from it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TwitterServer;

class User
{
    public long Id;
    public string Name;
    public int Hits;
    public DateTime Created = DateTime.UtcNow, Hour;
    public List<User> Following = [], Blocks = [];
    public HashSet<Post> Favs = [];
}

// A status, or a direct message (To: its recipient; for a status, the user replied to).
class Post
{
    public long Id;
    public long? ReplyId;
    public User User, To;
    public string Text;
    public Post Rt;
    public DateTime Created = DateTime.UtcNow;
}

class TList
{
    public long Id;
    public User Owner;
    public string Name, Slug;
    public List<User> Members = [];
}

class Denied(int code, string m) : Exception(m)
{
    public int Code = code;
}

class Api(Server server)
{
    const string Source = "<a href=\"http://tools.example/\">API</a>";
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static Denied NotFound => new(404, "Not found");
    readonly List<User> users = [];
    readonly List<Post> statuses = [], dms = [];
    readonly List<TList> lists = [];
    readonly List<(User U, BlockingCollection<string> Q)> listeners = [];
    readonly Dictionary<string, User> tokens = [];
    readonly Dictionary<string, (User U, string Pin)> pending = [];
    readonly Dictionary<string, string> shorts = [];
    readonly Random rnd = new();
    long next = 1000; // ids of users, statuses and DMs alike, so a bare {id} is never ambiguous; sparse, as the real ones were
    Req r;
    User me;

    internal Resp Handle(Req req)
    {
        lock (this)
        {
            r = req;
            try
            {
                return r.Host switch
                {
                    "api.twitter.com" => r.Path.StartsWith("/1/") ? Resp.Xml(Rest()) : OAuth(),
                    "search.twitter.com" when r.Path == "/search.json" => Search(),
                    "tools.example" => Tools(),
                    _ => r.Host.EndsWith("twimg.com") ? Icon() : throw NotFound
                };
            }
            catch (Denied e)
            {
                return Err(e.Code, r.Path, e.Message);
            }
        }
    }

    // Sends the head and then one line for each event until the client or the server goes; false when unauthorised.
    internal bool Stream(Req req, Action<string> send)
    {
        (User U, BlockingCollection<string> Q) l;
        lock (this)
        {
            if (Me(req) == null)
                return false;
            listeners.Add(l = (Me(req), []));
            l.Q.Add("{\"friends\":[" + string.Join(",", l.U.Following.Select(x => x.Id)) + "]}");
        }
        try
        {
            send("HTTP/1.1 200 OK\r\nContent-Type: application/json; charset=utf-8\r\nConnection: close\r\n\r\n");
            while (!l.Q.IsCompleted)
                send((l.Q.TryTake(out string line, 30000) ? line : "") + "\r\n");
        }
        finally
        {
            lock (this)
                listeners.Remove(l);
        }
        return true;
    }

    internal void Close()
    {
        lock (this)
        {
            listeners.ForEach(l => l.Q.CompleteAdding());
            listeners.Clear();
        }
    }

    /// <summary>
    /// Only the token is looked up; the OAuth signature and timestamp are never checked, unlike
    /// Twitter, which rejects a badly signed request.
    /// </summary>
    User Me(Req q) => q.OAuth.TryGetValue("oauth_token", out string t) && tokens.TryGetValue(t, out User u) ? u : null;

    Resp OAuth()
    {
        string rt = r.Get("oauth_token"), name = r.Get("screen_name"), t = Guid.NewGuid().ToString("N"), pin, secret = "&oauth_token_secret=" + rnd.Next();
        switch (r.Path)
        {
            case "/oauth/request_token":
                pending[t] = default;
                return Resp.Text("oauth_token=" + t + secret + "&oauth_callback_confirmed=true");
            case "/oauth/authorize" when rt != null && pending.ContainsKey(rt):
                // Instead of Twitter's sign-in page for an existing account, this asks only for a
                // screen name, creates that account on the spot if needed, and answers with the
                // bare PIN as text.
                if (name == null || !Regex.IsMatch(name, "^[A-Za-z0-9_]{1,15}$"))
                    return Resp.Text($"<html><form><input type=hidden name=oauth_token value={rt}>Screen name: <input name=screen_name> <input type=submit></form></html>", 200, "text/html");
                User u = ByName(name);
                if (u == null)
                    users.Add(u = new User { Id = (next += 10), Name = name });
                pending[rt] = (u, pin = rnd.Next(1000000, 10000000).ToString());
                return Resp.Text(pin);
            case "/oauth/access_token":
                r.OAuth.TryGetValue("oauth_verifier", out pin);
                if (!r.OAuth.TryGetValue("oauth_token", out rt) || !pending.TryGetValue(rt, out var p) || p.Pin == null || p.Pin != (r.Get("oauth_verifier") ?? pin))
                    throw new Denied(401, "Invalid request token or PIN.");
                pending.Remove(rt);
                tokens[t] = p.U;
                return Resp.Text("oauth_token=" + t + secret + "&user_id=" + p.U.Id + "&screen_name=" + p.U.Name);
        }
        throw NotFound;
    }

    string Rest()
    {
        if ((me = Me(r)) == null)
            throw new Denied(401, "Could not authenticate you.");
        string p = Regex.Replace(r.Path, @"^/1/|\.xml$", "");
        Match m = Regex.Match(p, @"^((statuses|favorites|blocks|friendships|users)/\w+)/([^/]+)$");
        if (m.Success)
        {
            p = m.Groups[1].Value;
            r.P["id"] = m.Groups[3].Value;
        }
        DateTime now = DateTime.UtcNow, hour = now.Date.AddHours(now.Hour);
        // Hits are only counted and reported by rate_limit_status; nothing here refuses a request
        // past the hourly limit of 350, as Twitter did.
        me.Hits = (me.Hour == hour ? me.Hits : 0) + (p == "account/rate_limit_status" ? 0 : 1);
        me.Hour = hour;
        Post s = statuses.FirstOrDefault(x => x.Id.ToString() == r.Get("id"));
        User u = s != null ? null : FindUser("", me);
        TList l = lists.FirstOrDefault(x => x.Id.ToString() == r.Get("list_id"));
        bool create = p.EndsWith("create");
        switch (p)
        {
            case "statuses/home_timeline":
                return Timeline(statuses.Where(x => Home(me, x)));
            case "statuses/mentions":
                // Any text containing @name matches, so @bob also picks up a status mentioning
                // @bobby, unlike Twitter's mentions, which match the exact name.
                return Timeline(statuses.Where(x => Has(x.Text, "@" + me.Name) && !me.Blocks.Contains(x.User)));
            case "statuses/user_timeline":
                bool rts = new[] { "true", "t", "1" }.Contains(r.Get("include_rts"));
                return Timeline(statuses.Where(x => x.User == u && (rts || x.Rt == null)));
            case "lists/statuses":
                l = Need(l);
                return Timeline(statuses.Where(x => l.Members.Contains(x.User)));
            case "statuses/update":
                string text = r.Get("status") ?? "";
                m = Regex.Match(text, @"^[dD] @?(\w+) (.+)$", RegexOptions.Singleline);
                if (m.Success)
                {
                    User to = ByName(m.Groups[1].Value);
                    Check(to == null || to.Blocks.Contains(me), "There was an error sending your message.");
                    dms.Add(s = new Post { Id = (next += 10), User = me, To = to, Text = m.Groups[2].Value });
                    return DmX(s);
                }
                Check(text.Trim() == "", "Status is empty.");
                s = statuses.FirstOrDefault(x => x.Id.ToString() == r.Get("in_reply_to_status_id"));
                return StatusX(Add(new Post { User = me, Text = text, ReplyId = s?.Id, To = s?.User }));
            case "statuses/destroy":
                Check(Need(s).User != me, "You may not delete another user's status.");
                text = StatusX(s);
                Remove(s);
                return text;
            case "statuses/retweet":
                Post o = Need(s).Rt ?? s;
                Check(o.User == me || o.User.Blocks.Contains(me) || statuses.Any(x => x.Rt == o && x.User == me), "You cannot retweet this status.");
                return StatusX(Add(new Post { User = me, Text = "RT @" + o.User.Name + ": " + o.Text, Rt = o }));
            case "favorites/create":
            case "favorites/destroy":
                me.Favs.Remove(Need(s));
                if (create)
                    me.Favs.Add(s);
                return StatusX(s);
            case "blocks/create":
            case "blocks/destroy":
                Check(u == me, "You cannot block yourself.");
                me.Blocks.Remove(u);
                if (create)
                {
                    me.Blocks.Add(u);
                    me.Following.Remove(u);
                    u.Following.Remove(me);
                }
                return UserX(u);
            case "friendships/create":
                Check(u == me || me.Following.Contains(u) || u.Blocks.Contains(me), "Could not follow user " + u.Name + ".");
                me.Following.Add(u);
                me.Blocks.Remove(u);
                return UserX(u);
            case "friendships/destroy":
                Check(!me.Following.Remove(u), "You are not friends with " + u.Name + ".");
                return UserX(u);
            case "lists/create":
                string name = r.Get("name") ?? "", slug = Regex.Replace(name.ToLowerInvariant(), @"\W+", "-").Trim('-');
                Check(slug == "" || lists.Any(x => x.Owner == me && x.Slug == slug), "A list needs a new name.");
                lists.Add(l = new TList { Id = lists.Count + 1, Owner = me, Name = name, Slug = slug });
                return ListX(l);
            case "lists/members/create":
                Check(Need(l).Owner != me, "Only the owner may change a list.");
                l.Members.Remove(u);
                l.Members.Add(u);
                return ListX(l);
            case "friendships/show":
                User a = FindUser("source_", me), b = Need(FindUser("target_", null));
                return "<relationship><source>" + E("id", a.Id) + E("screen_name", a.Name) + E("following", a.Following.Contains(b)) + E("followed_by", b.Following.Contains(a))
                    + E("blocking", a.Blocks.Contains(b)) + "</source><target>" + E("id", b.Id) + E("screen_name", b.Name) + E("following", b.Following.Contains(a))
                    + E("followed_by", a.Following.Contains(b)) + "</target></relationship>";
            case "users/search":
                return Users(Slice(users.Where(x => Has(x.Name, r.Get("q") ?? "")), "per_page", 20));
            case "users/show":
                return UserX(u, "user", true);
            case "statuses/friends":
            case "statuses/followers":
                var all = (p.EndsWith("friends") ? u.Following : users.Where(x => x.Following.Contains(u))).Reverse().ToList();
                // A cursor here is a plain row offset, with -1 read as 0. Page size 100 gives
                // next_cursor 100, 200 and so on, unlike Twitter's opaque cursor numbers.
                int off = (int)Math.Max(0, r.Long("cursor", -1)), n = (int)Math.Min(200, Math.Max(1, r.Long("count", 100)));
                return "<users_list>" + Users(all.Skip(off).Take(n)) + E("next_cursor", off + n < all.Count ? off + n : 0)
                    + E("previous_cursor", off == 0 ? 0 : off > n ? off - n : -1) + "</users_list>";
            case "direct_messages":
                return "<direct-messages type=\"array\">" + string.Concat(Page(dms.Where(d => d.To == me)).Select(DmX)) + "</direct-messages>";
            case "lists":
                return "<lists_list><lists type=\"array\">" + string.Concat(lists.Where(x => x.Owner == u).Select(ListX))
                    + "</lists><next_cursor>0</next_cursor><previous_cursor>0</previous_cursor></lists_list>";
            case "account/rate_limit_status":
                hour = hour.AddHours(1);
                return "<hash><remaining-hits type=\"integer\">" + Math.Max(0, 350 - me.Hits) + "</remaining-hits><hourly-limit type=\"integer\">350</hourly-limit>"
                    + "<reset-time-in-seconds type=\"integer\">" + (long)(hour - new DateTime(1970, 1, 1)).TotalSeconds + "</reset-time-in-seconds><reset-time type=\"datetime\">"
                    + hour.ToString("yyyy-MM-dd'T'HH:mm:ss'+00:00'", Inv) + "</reset-time></hash>";
        }
        throw new Denied(404, "Not found");
    }

    Post Add(Post s)
    {
        statuses.Add(s);
        s.Id = (next += 10);
        Notify(s, StatusJ(s));
        return s;
    }

    void Remove(Post s)
    {
        statuses.Remove(s);
        foreach (User u in users)
            u.Favs.Remove(s);
        Notify(s, "{\"delete\":{\"status\":{\"id\":" + s.Id + ",\"id_str\":\"" + s.Id + "\",\"user_id\":" + s.User.Id + ",\"user_id_str\":\"" + s.User.Id + "\"}}}");
        foreach (Post t in statuses.Where(x => x.Rt == s).ToList())
            Remove(t);
    }

    void Notify(Post s, string line)
    {
        foreach (var l in listeners.Where(x => Home(x.U, s)))
            l.Q.Add(line);
    }

    static bool Home(User u, Post s) =>
        (s.User == u || u.Following.Contains(s.User)) && !u.Blocks.Contains(s.User) && (s.Rt == null || !u.Blocks.Contains(s.Rt.User));

    Resp Search()
    {
        string q = r.Get("q") ?? "";
        // from: and @ work only when they are the whole query; with more words after them, the
        // query falls back to matching text, unlike Twitter's search operators.
        var hits = statuses.Where(s => Has(s.Text, q) || Same("@" + s.User.Name, q) || Same("from:" + s.User.Name, q)).ToList();
        long since = r.Long("since_id", 0);
        var res = Page(hits, "rpp", 15).Select(s => "{\"id\":" + s.Id + ",\"id_str\":\"" + s.Id + "\",\"from_user\":" + J(s.User.Name) + ",\"from_user_id\":"
            + s.User.Id + ",\"from_user_id_str\":\"" + s.User.Id + "\",\"from_user_name\":" + J(s.User.Name) + ",\"text\":" + J(s.Text) + ",\"created_at\":"
            + J(s.Created.ToString("ddd, dd MMM yyyy HH:mm:ss +0000", Inv)) + ",\"profile_image_url\":" + J(Img(s.User)) + ",\"source\":" + J(X(Source))
            + ",\"iso_language_code\":" + J(s.Text.Any(c => c >= 0x3040) ? "ja" : "en") + ",\"to_user\":" + J(s.To?.Name) + "}");
        return Resp.Text("{\"results\":[" + string.Join(",", res) + "],\"max_id\":" + hits.Select(s => s.Id).DefaultIfEmpty(since).Max() + ",\"since_id\":" + since
            + ",\"results_per_page\":" + Math.Min(200, Math.Max(1, r.Long("rpp", 15))) + ",\"page\":" + Math.Max(1, r.Long("page", 1)) + ",\"query\":" + J(q) + "}",
            200, "application/json; charset=utf-8");
    }

    Resp Tools()
    {
        string u = r.Get("url");
        if (r.Path == "/x/getsurl.php")
        {
            if (!Uri.TryCreate(u ?? "", UriKind.Absolute, out Uri uri) || !uri.Scheme.StartsWith("http"))
                return Resp.Text("ERROR");
            u = shorts.FirstOrDefault(kv => kv.Value == uri.AbsoluteUri).Key ?? (shorts.Count + 1).ToString("x");
            shorts[u] = uri.AbsoluteUri;
            return Resp.Text("http://tools.example/s/" + u);
        }
        if (r.Path.StartsWith("/labo/checkver"))
            return Resp.Text(server.NewestVersion);
        return r.Path.StartsWith("/s/") && shorts.TryGetValue(r.Path.Substring(3), out u) ? new(301, [], "text/plain", u) : throw NotFound;
    }

    // A person's silhouette on a colour taken from the user id.
    Resp Icon()
    {
        Match m = Regex.Match(r.Path, @"^/profile_images/(\d+)/\w+_(mini|normal|bigger)\.png$");
        if (!m.Success)
            throw NotFound;
        int n = m.Groups[2].Value == "mini" ? 24 : m.Groups[2].Value == "normal" ? 48 : 73, h = (int)(long.Parse(m.Groups[1].Value) * 2654435761L);
        using (var b = new Bitmap(n, n))
        using (var g = Graphics.FromImage(b))
        using (var ms = new MemoryStream())
        {
            g.Clear(Color.FromArgb(64 + (h >> 16 & 127), 64 + (h >> 8 & 127), 64 + (h & 127)));
            g.FillEllipse(Brushes.White, n * 5 / 16, n / 6, n * 3 / 8, n * 3 / 8);
            g.FillEllipse(Brushes.White, n / 6, n * 3 / 5, n * 2 / 3, n * 2 / 3);
            b.Save(ms, ImageFormat.Png);
            return new(200, ms.ToArray(), "image/png");
        }
    }

    User ByName(string n) => users.FirstOrDefault(u => Same(u.Name, n));

    // By pre+screen_name, pre+user_id or pre+id (a name or an id); def when none is given.
    User FindUser(string pre, User def)
    {
        string n = r.Get(pre + "screen_name") ?? r.Get(pre + "user_id") ?? r.Get(pre + "id");
        return n == null ? def : Need(ByName(n) ?? users.FirstOrDefault(u => u.Id.ToString() == n));
    }

    static T Need<T>(T x) where T : class => x ?? throw new Denied(404, "Not found");

    static void Check(bool denied, string why)
    {
        if (denied)
            throw new Denied(403, why);
    }

    IEnumerable<T> Slice<T>(IEnumerable<T> items, string count, int def)
    {
        int n = (int)Math.Min(200, Math.Max(1, r.Long(count, def)));
        return items.Skip((int)(Math.Max(1, r.Long("page", 1)) - 1) * n).Take(n);
    }

    IEnumerable<Post> Page(IEnumerable<Post> items, string count = "count", int def = 20)
    {
        long since = r.Long("since_id", 0), max = r.Long("max_id", long.MaxValue);
        return Slice(items.Where(x => x.Id > since && x.Id <= max).OrderByDescending(x => x.Id), count, def);
    }

    string Timeline(IEnumerable<Post> items) => "<statuses type=\"array\">" + string.Concat(Page(items).Select(x => StatusX(x))) + "</statuses>";

    string Users(IEnumerable<User> items) => "<users type=\"array\">" + string.Concat(items.Select(x => UserX(x, "user", true))) + "</users>";

    string UserX(User u, string tag = "user", bool last = false)
    {
        Post s = last ? statuses.LastOrDefault(x => x.User == u) : null;
        return "<" + tag + ">" + E("id", u.Id) + E("name", u.Name) + E("screen_name", u.Name) + "<location/><description/>"
            + E("profile_image_url", Img(u)) + "<url/><protected>false</protected>" + E("followers_count", users.Count(x => x.Following.Contains(u)))
            + E("friends_count", u.Following.Count) + E("created_at", D(u.Created)) + E("favourites_count", u.Favs.Count)
            + E("statuses_count", statuses.Count(x => x.User == u)) + E("following", me.Following.Contains(u))
            + (s == null ? "" : StatusX(s, "status", false)) + "</" + tag + ">";
    }

    string StatusX(Post s, string tag = "status", bool user = true)
    {
        Post o = s.Rt ?? s;
        return "<" + tag + ">" + E("created_at", D(s.Created)) + E("id", s.Id) + E("text", s.Text) + E("source", Source) + "<truncated>false</truncated>"
            + E("favorited", me.Favs.Contains(s)) + E("in_reply_to_status_id", s.ReplyId) + E("in_reply_to_user_id", s.To?.Id)
            + E("in_reply_to_screen_name", s.To?.Name) + E("retweet_count", statuses.Count(x => x.Rt == o)) + E("retweeted", statuses.Any(x => x.Rt == o && x.User == me))
            + (user ? UserX(s.User) : "") + (s.Rt == null ? "" : StatusX(s.Rt, "retweeted_status")) + "</" + tag + ">";
    }

    string DmX(Post d) =>
        "<direct_message>" + E("id", d.Id) + E("sender_id", d.User.Id) + E("text", d.Text) + E("recipient_id", d.To.Id) + E("created_at", D(d.Created))
        + E("sender_screen_name", d.User.Name) + E("recipient_screen_name", d.To.Name) + UserX(d.User, "sender") + UserX(d.To, "recipient") + "</direct_message>";

    string ListX(TList l) =>
        "<list>" + E("id", l.Id) + E("name", l.Name) + E("full_name", "@" + l.Owner.Name + "/" + l.Slug) + E("slug", l.Slug)
        + "<description/><subscriber_count>0</subscriber_count>" + E("member_count", l.Members.Count)
        + E("uri", "/" + l.Owner.Name + "/" + l.Slug) + "<mode>public</mode>" + UserX(l.Owner) + "</list>";

    static string StatusJ(Post s) =>
        "{\"created_at\":" + J(D(s.Created)) + ",\"id\":" + s.Id + ",\"id_str\":\"" + s.Id + "\",\"text\":" + J(s.Text) + ",\"source\":" + J(Source)
        + ",\"favorited\":false,\"in_reply_to_status_id\":" + (s.ReplyId?.ToString() ?? "null") + ",\"in_reply_to_status_id_str\":" + J(s.ReplyId?.ToString()) + ",\"in_reply_to_screen_name\":" + J(s.To?.Name)
        + ",\"user\":{\"id\":" + s.User.Id + ",\"id_str\":\"" + s.User.Id + "\",\"name\":" + J(s.User.Name) + ",\"screen_name\":" + J(s.User.Name)
        + ",\"profile_image_url\":" + J(Img(s.User)) + "}" + (s.Rt == null ? "" : ",\"retweeted_status\":" + StatusJ(s.Rt)) + "}";

    internal static Resp Err(int code, string path, string msg) => Resp.Xml("<hash>" + E("request", path) + E("error", msg) + "</hash>", code);

    static string Img(User u) => "http://a0.twimg.com/profile_images/" + u.Id + "/icon_normal.png";

    static string D(DateTime d) => d.ToString("ddd MMM dd HH:mm:ss +0000 yyyy", Inv);

    static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    static bool Has(string a, string b) => a.IndexOf(b, StringComparison.OrdinalIgnoreCase) >= 0;

    static string E(string n, object v) => "<" + n + ">" + X(v is bool ? v.ToString().ToLowerInvariant() : Convert.ToString(v, Inv)) + "</" + n + ">";

    static string X(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    static string J(string s)
    {
        if (s == null)
            return "null";
        var b = new StringBuilder("\"");
        foreach (char c in s)
            b.Append(c == '"' || c == '\\' ? "\\" + c : c < ' ' ? "\\u" + ((int)c).ToString("x4") : c.ToString());
        return b.Append('"').ToString();
    }
}
