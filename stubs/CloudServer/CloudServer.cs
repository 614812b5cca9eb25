/*
 * Stand-in for the cloud server; not the real service.
 * The HTTP side: an HttpListener on 127.0.0.1, the table of endpoints, the reading of a request
 * (query, url-encoded form and multipart/form-data merged into one case-insensitive parameter set)
 * and the answer format the client library parses: an HTML page with one <p>KEY=VALUE</p> per line,
 * RETURN_STATUS, RETURN_STATUSDESCR and RETURN_DATE first. A list repeats its keys per record with the
 * suffixes "", "_1", "_2"... and ends with RETURN_<KEY>_NUM = the highest suffix.
 * Tests start it in-process: new CloudServer().Start(port) ... Stop().
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace CloudStub
{
    /// <summary>One request, its parameters and, for endpoints that need one, the caller's session.</summary>
    public sealed class Req
    {
        public string Path, Method, Host, Range;
        public readonly Dictionary<string, string> P = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] FileData;
        public string FileName;
        public Session Session;
        public User User;

        public string this[string key] => P.TryGetValue(key, out var v) ? v ?? "" : "";
        public bool Has(string key) => this[key].Length > 0;
        public bool Flag(string key) => this[key].ToLowerInvariant() is "true" or "y" or "yes" or "1" or "on";
        public long Long(string key) => long.TryParse(this[key], NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;
        public double Dbl(string key) => double.TryParse(this[key], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
        /// <summary>The first of several spellings a caller may use for one parameter.</summary>
        public string Any(params string[] keys) => keys.Select(k => this[k]).FirstOrDefault(v => v.Length > 0) ?? "";

        /// <summary>Adds name=value pairs; a later non-empty value replaces an earlier one.</summary>
        internal void AddPairs(string s)
        {
            foreach (var pair in s.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int i = pair.IndexOf('=');
                string k = Unescape(i < 0 ? pair : pair.Substring(0, i)), v = i < 0 ? "" : Unescape(pair.Substring(i + 1));
                if (!P.ContainsKey(k) || v.Length > 0)
                {
                    P[k] = v;
                }
            }
        }

        static string Unescape(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));
    }

    /// <summary>An answer: key lines, or raw bytes for a download.</summary>
    public sealed class Answer
    {
        internal readonly List<KeyValuePair<string, string>> Keys = new List<KeyValuePair<string, string>>();
        internal byte[] Raw;
        internal string ContentRange;
        internal int Code = 200;
        internal bool Zip;
        public int Status { get; }

        public Answer(int status, string descr)
        {
            Status = status;
            Add("STATUS", status).Add("STATUSDESCR", descr).Add("DATE", DateTime.UtcNow);
        }

        public static string Fmt(object v) => v switch
        {
            null => "",
            DateTime d => d == DateTime.MinValue ? "" : d.ToUniversalTime().ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture),
            bool b => b ? "true" : "false",
            double d => d.ToString(CultureInfo.InvariantCulture),
            _ => Convert.ToString(v, CultureInfo.InvariantCulture).Replace("\r", " ").Replace("\n", " ")
        };

        /// <summary>Adds RETURN_key; keys that start with "=" go out without the prefix.</summary>
        public Answer Add(string key, object v)
        {
            Keys.Add(new KeyValuePair<string, string>(key.StartsWith("=") ? key.Substring(1) : "RETURN_" + key, Fmt(v)));
            return this;
        }

        /// <summary>Adds a list of records, each a list of (key, value), and the _NUM keys.</summary>
        public Answer AddList(IList<(string, object)[]> records)
        {
            for (int i = 0; i < records.Count; i++)
                foreach (var (k, v) in records[i]) Add(i == 0 ? k : k + "_" + i, v);
            if (records.Count > 0)
            {
                foreach (var (k, _) in records[0]) Add(k + "_NUM", records.Count - 1);
            }
            return this;
        }
    }

    public partial class CloudServer
    {
        delegate Answer Handler(Req r);

        readonly Dictionary<string, (Handler h, bool session)> routes = new Dictionary<string, (Handler, bool)>(StringComparer.OrdinalIgnoreCase);
        HttpListener listener;

        public Store Store { get; }
        public int Port { get; private set; }
        /// <summary>Where each request is logged; null logs nothing.</summary>
        public TextWriter Log { get; set; }

        /// <param name="dataDir">Folder for an on-disk store; null keeps everything in memory.</param>
        public CloudServer(string dataDir = null)
        {
            Store = new Store(dataDir);
            MapAccounts();
            MapFiles();
            MapShares();
            MapLocks();
            MapMisc();
        }

        void Map(string path, Handler h, bool session = true) => routes[path] = (h, session);

        /// <summary>Starts listening on http://127.0.0.1:port/; port 0 takes a free port (see Port).</summary>
        public void Start(int port)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Port = port;
            listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Task.Run(Loop);
        }

        public void Stop()
        {
            try { listener?.Stop(); listener?.Close(); } catch (ObjectDisposedException) { }
            listener = null;
        }

        async Task Loop()
        {
            var l = listener;
            while (l != null && l.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await l.GetContextAsync(); }
                catch (Exception) { break; }
                _ = Task.Run(() => Serve(ctx));
            }
        }

        void Serve(HttpListenerContext ctx)
        {
            var rq = ctx.Request;
            var r = new Req { Method = rq.HttpMethod, Host = rq.Headers["Host"] ?? ("127.0.0.1:" + Port), Range = rq.Headers["Range"] };
            string raw = rq.RawUrl ?? "/";
            int q = raw.IndexOf('?');
            r.Path = Uri.UnescapeDataString(q < 0 ? raw : raw.Substring(0, q));
            if (q >= 0)
            {
                r.AddPairs(raw.Substring(q + 1));
            }
            Answer a;
            try
            {
                var body = new MemoryStream();
                rq.InputStream.CopyTo(body);
                string type = rq.ContentType ?? "";
                if (type.Contains("multipart/form-data", StringComparison.OrdinalIgnoreCase))
                {
                    ReadMultipart(r, body.ToArray(), type);
                }
                else if (body.Length > 0)
                {
                    r.AddPairs(Encoding.UTF8.GetString(body.ToArray()));
                }
                a = Dispatch(r);
            }
            catch (Exception ex)
            {
                a = new Answer(99, "Server error: " + ex.Message) { Code = 500 };
            }
            Log?.WriteLine($"{DateTime.Now:HH:mm:ss} {r.Method} {r.Path} -> {(a.Raw != null ? a.Raw.Length + " bytes" : "status " + a.Status)}");
            try { Write(ctx.Response, r, a); } catch (Exception) { }
        }

        Answer Dispatch(Req r)
        {
            lock (Store)
            {
                Answer a;
                if (r.Path.StartsWith("/file/df.aspx/", StringComparison.OrdinalIgnoreCase))
                {
                    a = PublishedDownload(r);
                }
                else if (!routes.TryGetValue(r.Path, out var route))
                {
                    a = new Answer(2, "Unknown page " + r.Path) { Code = 404 };
                }
                else
                {
                    r.Session = Store.FindSession(r["sesID"]);
                    r.User = r.Session == null ? null : Store.GetUser(r.Session.UserId);
                    a = route.session && r.User == null ? new Answer(1, "Not logged on.") : route.h(r);
                }
                if (Store.Dirty)
                {
                    Store.Save();
                }
                return a;
            }
        }

        static void Write(HttpListenerResponse resp, Req r, Answer a)
        {
            resp.StatusCode = a.Code;
            byte[] body;
            if (a.Raw != null)
            {
                resp.ContentType = "application/octet-stream";
                if (a.ContentRange != null)
                {
                    resp.Headers["Content-Range"] = a.ContentRange;
                }
                body = a.Raw;
            }
            else if (r.Flag("outputErrorInHeader"))
            {
                foreach (var kv in a.Keys) resp.Headers[kv.Key] = new string(kv.Value.Select(c => c < 32 || c > 126 ? '?' : c).ToArray());
                body = new byte[0];
            }
            else
            {
                var sb = new StringBuilder("<HTML><body>\r\n");
                foreach (var kv in a.Keys) sb.Append("<p>").Append(kv.Key).Append('=').Append(kv.Value).Append("</p>\r\n");
                sb.Append("</body></HTML>");
                body = Encoding.UTF8.GetBytes(sb.ToString());
                resp.ContentType = "text/html; charset=utf-8";
                if (a.Zip)
                {
                    var z = new MemoryStream();
                    using (var gz = new GZipStream(z, CompressionLevel.Fastest, true)) gz.Write(body);
                    body = z.ToArray();
                    if (r.Flag("Base64Encode"))
                    {
                        body = Encoding.ASCII.GetBytes(Convert.ToBase64String(body));
                    }
                }
            }
            resp.ContentLength64 = body.Length;
            resp.OutputStream.Write(body);
            resp.OutputStream.Close();
        }

        /// <summary>Reads multipart/form-data: text fields go to the parameters, the file part to FileData.</summary>
        static void ReadMultipart(Req r, byte[] body, string type)
        {
            string b = type.Substring(type.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase) + 9).Trim('"', ' ');
            byte[] delim = Encoding.ASCII.GetBytes("--" + b), headEnd = Encoding.ASCII.GetBytes("\r\n\r\n");
            var span = new ReadOnlySpan<byte>(body);
            int pos = span.IndexOf(delim);
            while (pos >= 0)
            {
                int start = pos + delim.Length;
                if (start + 2 > body.Length || (body[start] == '-' && body[start + 1] == '-'))
                {
                    break;
                }
                int h = span.Slice(start).IndexOf(headEnd);
                if (h < 0)
                {
                    break;
                }
                string head = Encoding.UTF8.GetString(body, start, h);
                int dataStart = start + h + 4;
                int next = span.Slice(dataStart).IndexOf(delim);
                int dataEnd = next < 0 ? body.Length : dataStart + next - 2;   // the CRLF before the delimiter
                if (dataEnd < dataStart)
                {
                    dataEnd = dataStart;
                }
                string name = HeadValue(head, "name"), file = HeadValue(head, "filename");
                if (file != null)
                {
                    r.FileName = file;
                    r.FileData = span.Slice(dataStart, dataEnd - dataStart).ToArray();
                }
                else if (name != null)
                {
                    r.P[name] = Encoding.UTF8.GetString(body, dataStart, dataEnd - dataStart);
                }
                pos = next < 0 ? -1 : dataStart + next;
            }
        }

        static string HeadValue(string head, string key)
        {
            int i = head.IndexOf("; " + key + "=\"", StringComparison.OrdinalIgnoreCase);
            if (i < 0)
            {
                return null;
            }
            i += key.Length + 4;
            int e = head.IndexOf('"', i);
            return e < 0 ? null : head.Substring(i, e - i);
        }

        static Answer Ok() => new Answer(0, "Successful");

        static Answer Fail(int status, string descr) => new Answer(status, descr);

        /// <summary>Reads a date the client sent (US format, UTC); MinValue when there is none.</summary>
        static DateTime ParseDate(string s)
        {
            string[] formats = { "MM/dd/yyyy HH:mm:ss", "MM/dd/yyyy HH:mm:ss.FFFFFFF", "M/d/yyyy H:mm:ss", "M/d/yyyy h:mm:ss tt", "yyyy-MM-dd HH:mm:ss", "o" };
            var st = DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal;
            if (DateTime.TryParseExact(s ?? "", formats, CultureInfo.InvariantCulture, st, out var d))
            {
                return d;
            }
            return DateTime.TryParse(s ?? "", CultureInfo.InvariantCulture, st, out d) ? d : DateTime.MinValue;
        }
    }
}
