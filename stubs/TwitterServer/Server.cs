// Stand-in for the Twitter REST API v1 (no longer served): a small HTTP server that the program
// reaches as its http_proxy. Plain requests arrive with absolute URIs; https ones come through
// CONNECT and are served inside TLS with a local certificate. Run: TwitterServer.exe [PORT] [CERT.pfx]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace TwitterServer;

public class Server
{
    readonly TcpListener listener;
    readonly X509Certificate2 cert;
    readonly HashSet<TcpClient> clients = [];
    readonly Api api;

    public Server(int port = 0, string certPath = null)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        cert = certPath == null ? null : new X509Certificate2(certPath, "");
        api = new Api(this);
    }

    public string NewestVersion { get; set; } = "1.0.0.0";

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    public void Start()
    {
        listener.Start();
        Run(() =>
        {
            while (true)
            {
                TcpClient c = listener.AcceptTcpClient();
                lock (clients)
                    clients.Add(c);
                Run(() => Serve(c), c);
            }
        });
    }

    public void Stop()
    {
        listener.Stop();
        api.Close();
        lock (clients)
        {
            foreach (TcpClient c in clients)
                c.Close();
            clients.Clear();
        }
    }

    static void Main(string[] args)
    {
        var s = new Server(args.Length > 0 ? int.Parse(args[0]) : 8089, args.Length > 1 ? args[1] : null);
        s.Start();
        Console.WriteLine("TwitterServer on 127.0.0.1:" + s.Port);
        Thread.Sleep(Timeout.Infinite);
    }

    // A background thread; when it fails (client gone, listener stopped) its connection is dropped.
    void Run(Action a, TcpClient c = null)
    {
        new Thread(() =>
        {
            try
            {
                a();
            }
            catch (Exception)
            {
            }
            finally
            {
                lock (clients)
                    clients.Remove(c);
                c?.Close();
            }
        }) { IsBackground = true }.Start();
    }

    void Serve(TcpClient c)
    {
        Stream s = c.GetStream();
        string tunnel = null;
        while (true)
        {
            string[] line = ReadLine(s).Split(' ');
            var h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (string l; (l = ReadLine(s)).Length > 0;)
                h[l.Substring(0, l.IndexOf(':')).Trim()] = l.Substring(l.IndexOf(':') + 1).Trim();
            string H(string k) => h.TryGetValue(k, out string v) ? v : null;
            if (line[0] == "CONNECT" && tunnel == null && cert != null)
            {
                Send(s, "HTTP/1.1 200 Connection established\r\n\r\n");
                var ssl = new SslStream(s);
                ssl.AuthenticateAsServer(cert, false, SslProtocols.Tls12, false);
                s = ssl;
                tunnel = line[1].Split(':')[0];
                continue;
            }
            if (H("Expect")?.ToLowerInvariant() == "100-continue")
                Send(s, "HTTP/1.1 100 Continue\r\n\r\n");
            // Only a Content-Length body is read; a request body sent with chunked transfer
            // encoding, which every HTTP/1.1 server must accept, is read here as empty.
            byte[] body = new byte[int.Parse(H("Content-Length") ?? "0")];
            for (int n = 0, k; n < body.Length; n += k)
                if ((k = s.Read(body, n, body.Length - n)) <= 0)
                    return;
            var r = new Req(line[1], tunnel ?? H("Host"), H("Authorization"), line[0] == "POST" ? Encoding.UTF8.GetString(body) : "");
            if (r.Host != "userstream.twitter.com" || r.Path != "/2/user.json")
                Send(s, api.Handle(r));
            else if (!api.Stream(r, text => Send(s, text)))
                Send(s, Api.Err(401, r.Path, "Could not authenticate you."));
            // Each connection ends after one response, where an HTTP/1.1 server keeps it open for
            // further requests by default; the Connection: close header on every response tells
            // the client so.
            return;
        }
    }

    static string ReadLine(Stream s)
    {
        var b = new StringBuilder();
        for (int c; (c = s.ReadByte()) != '\n'; b.Append((char)c))
            if (c < 0)
                throw new IOException("closed");
        return b.ToString().TrimEnd('\r');
    }

    static void Send(Stream s, string head, byte[] body = null)
    {
        byte[] b = Encoding.UTF8.GetBytes(head);
        s.Write(b, 0, b.Length);
        s.Write(body ?? [], 0, body?.Length ?? 0);
        s.Flush();
    }

    static void Send(Stream s, Resp r) =>
        Send(s, $"HTTP/1.1 {r.Code} {(HttpStatusCode)r.Code}\r\nContent-Type: {r.Type}\r\nContent-Length: {r.Body.Length}\r\n"
            + (r.Location == null ? "" : $"Location: {r.Location}\r\n") + "Connection: close\r\nProxy-Connection: close\r\n\r\n", r.Body);
}

class Req
{
    public string Host, Path;
    public Dictionary<string, string> P = [], OAuth = [];

    public Req(string target, string host, string auth, string body)
    {
        var u = new Uri(target.StartsWith("/") ? "http://" + host + target : target);
        (Host, Path) = (u.Host, u.AbsolutePath);
        string query = target.IndexOf('?') is var q and >= 0 ? target.Substring(q + 1) : "";
        foreach (Match m in Regex.Matches(query + "&" + body, "([^&=]+)=([^&]*)"))
            P[Dec(m.Groups[1].Value)] = Dec(m.Groups[2].Value);
        foreach (Match m in Regex.Matches(auth ?? "", "(\\w+)=\"([^\"]*)\""))
            OAuth[m.Groups[1].Value] = Dec(m.Groups[2].Value);
    }

    static string Dec(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));

    public string Get(string k) => P.TryGetValue(k, out string v) && v.Length > 0 ? v : null;

    public long Long(string k, long def) => long.TryParse(Get(k), out long v) ? v : def;
}

class Resp(int code, byte[] body, string type, string location = null)
{
    public int Code = code;
    public byte[] Body = body;
    public string Type = type, Location = location;

    public static Resp Text(string s, int code = 200, string type = "text/plain; charset=utf-8") => new(code, Encoding.UTF8.GetBytes(s), type);

    public static Resp Xml(string x, int code = 200) => Text("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + x, code, "application/xml; charset=utf-8");
}
