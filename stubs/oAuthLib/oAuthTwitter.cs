// Stand-in for oAuthLib.dll, the outside OAuth library the program was built against.
// Written from its callers: OAuth 1.0a (HMAC-SHA1) signed requests to the Twitter API, the
// PIN sign-in, and a streaming connection that hands on each line it reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;

namespace oAuthLib
{
    public class oAuthTwitter
    {
        public enum Method { GET, POST };

        public const string REQUEST_TOKEN = "http://api.twitter.com/oauth/request_token";
        public const string AUTHORIZE = "http://api.twitter.com/oauth/authorize";
        public const string ACCESS_TOKEN = "http://api.twitter.com/oauth/access_token";

        public string ConsumerKey { get; set; }
        public string ConsumerSecret { get; set; }
        public string Token { get; set; }
        public string TokenSecret { get; set; }

        /// <summary>The account that AccessTokenGet signed in.</summary>
        public string ScreenName { get; private set; }

        /// <summary>Gets a request token and returns the page where the user authorises it.</summary>
        public string AuthorizationLinkGet()
        {
            Token = string.Empty;
            TokenSecret = string.Empty;
            NameValueResponse(oAuthWebRequest(Method.POST, REQUEST_TOKEN, "oauth_callback=oob"));
            return AUTHORIZE + "?oauth_token=" + Token;
        }

        /// <summary>Trades the authorised request token and its PIN for the access token.</summary>
        public void AccessTokenGet(string pin)
        {
            ScreenName = NameValueResponse(oAuthWebRequest(Method.POST, ACCESS_TOKEN, "oauth_verifier=" + UrlEncode(pin)))["screen_name"];
        }

        private System.Collections.Specialized.NameValueCollection NameValueResponse(string response)
        {
            var qs = HttpUtility.ParseQueryString(response);
            if (qs["oauth_token"] == null || qs["oauth_token_secret"] == null)
                throw new WebException("no token in response: " + response);
            Token = qs["oauth_token"];
            TokenSecret = qs["oauth_token_secret"];
            return qs;
        }

        /// <summary>
        /// Signed request. GET sends the query in url; POST sends postData (a leading '?' is
        /// dropped) as the form body. A status other than 2xx throws WebException.
        /// </summary>
        public string oAuthWebRequest(Method method, string url, string postData)
        {
            HttpWebRequest req = CreateRequest(method, url, postData);
            using (WebResponse res = req.GetResponse())
            using (StreamReader sr = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
            {
                return sr.ReadToEnd();
            }
        }

        protected HttpWebRequest CreateRequest(Method method, string url, string postData)
        {
            string body = method == Method.POST ? (postData ?? string.Empty).TrimStart('?') : string.Empty;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method.ToString();
            req.Headers[HttpRequestHeader.Authorization] = AuthorizationHeader(method.ToString(), new Uri(url), body);
            if (method == Method.POST)
            {
                byte[] data = Encoding.UTF8.GetBytes(body);
                req.ContentType = "application/x-www-form-urlencoded";
                req.ContentLength = data.Length;
                using (Stream st = req.GetRequestStream())
                    st.Write(data, 0, data.Length);
            }
            return req;
        }

        private string AuthorizationHeader(string method, Uri uri, string body)
        {
            var oauth = new SortedDictionary<string, string>(StringComparer.Ordinal);
            oauth["oauth_consumer_key"] = ConsumerKey ?? string.Empty;
            oauth["oauth_nonce"] = Guid.NewGuid().ToString("N");
            oauth["oauth_signature_method"] = "HMAC-SHA1";
            oauth["oauth_timestamp"] = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString();
            oauth["oauth_version"] = "1.0";
            if (!string.IsNullOrEmpty(Token))
                oauth["oauth_token"] = Token;

            var all = new List<KeyValuePair<string, string>>(oauth);
            all.AddRange(Pairs(uri.Query.TrimStart('?')));
            all.AddRange(Pairs(body));
            string normalized = string.Join("&", all.Select(p => UrlEncode(p.Key) + "=" + UrlEncode(p.Value))
                .OrderBy(s => s, StringComparer.Ordinal));
            string baseUrl = uri.Scheme + "://" + uri.Authority + uri.AbsolutePath;
            string signBase = method + "&" + UrlEncode(baseUrl) + "&" + UrlEncode(normalized);
            using (var hmac = new HMACSHA1(Encoding.ASCII.GetBytes(UrlEncode(ConsumerSecret ?? string.Empty) + "&" + UrlEncode(TokenSecret ?? string.Empty))))
            {
                oauth["oauth_signature"] = Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(signBase)));
            }
            return "OAuth " + string.Join(",", oauth.Select(p => p.Key + "=\"" + UrlEncode(p.Value) + "\""));
        }

        private static IEnumerable<KeyValuePair<string, string>> Pairs(string query)
        {
            foreach (string part in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                string k = eq < 0 ? part : part.Substring(0, eq);
                string v = eq < 0 ? string.Empty : part.Substring(eq + 1);
                yield return new KeyValuePair<string, string>(HttpUtility.UrlDecode(k), HttpUtility.UrlDecode(v));
            }
        }

        /// <summary>RFC 3986 percent-encoding of UTF-8, as OAuth signs it.</summary>
        public static string UrlEncode(string value)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(value))
            {
                char c = (char)b;
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || "-._~".IndexOf(c) >= 0)
                    sb.Append(c);
                else
                    sb.Append('%').Append(b.ToString("X2"));
            }
            return sb.ToString();
        }
    }

    /// <summary>One line read from the stream, with the UniqKey of the connection that read it.</summary>
    public delegate void StreamLineHandler(Guid uniqKey, string line);

    public class oAuthTStream : oAuthTwitter
    {
        /// <summary>Marks the connection; each line is handed on with the key it was started with.</summary>
        public Guid UniqKey { get; set; }

        public bool Connecting { get; private set; }

        public event StreamLineHandler StreamLine;

        private HttpWebRequest streamRequest;

        /// <summary>Opens the stream on a background thread and raises StreamLine for each line.</summary>
        public void startOAuthWebStream(string url, string postData)
        {
            Guid key = UniqKey;
            HttpWebRequest req = CreateRequest(Method.GET, url, postData);
            req.Timeout = Timeout.Infinite;
            req.ReadWriteTimeout = Timeout.Infinite;
            streamRequest = req;
            Connecting = true;
            Thread th = new Thread(() =>
            {
                try
                {
                    using (WebResponse res = req.GetResponse())
                    using (StreamReader sr = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
                    {
                        string line;
                        while ((line = sr.ReadLine()) != null)
                        {
                            if (line.Trim().Length > 0 && StreamLine != null)
                                StreamLine(key, line);
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
                finally
                {
                    if (streamRequest == req)
                        Connecting = false;
                }
            });
            th.IsBackground = true;
            th.Start();
        }

        public void stopOAuthWebStream()
        {
            HttpWebRequest req = streamRequest;
            streamRequest = null;
            Connecting = false;
            if (req != null)
                req.Abort();
        }
    }
}
