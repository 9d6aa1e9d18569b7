// Stand-in for the sign-in server and the TachoShare service, used for development and tests.
// Serves tokens kept in memory and files read from a data folder on each request.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TachoShareServer
{
    public class StubServer : IDisposable
    {
        const string Auth = "/realms/tachoshare/protocol/openid-connect/";
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        readonly string data;
        readonly int port, seconds;
        readonly object sync = new object();
        readonly List<string> requests = new List<string>();
        readonly Dictionary<string, DateTime> access = new Dictionary<string, DateTime>(); // token -> expiry (UTC)
        readonly HashSet<string> refresh = new HashSet<string>();
        HttpListener listener;
        internal Action<string> Log;

        public StubServer(string dataFolder, int port, int accessTokenSeconds)
        {
            data = Path.GetFullPath(dataFolder);
            this.port = port;
            seconds = accessTokenSeconds;
        }

        public IList<string> Requests { get { lock (requests) return requests.ToList(); } }

        public void Start()
        {
            var l = listener = new HttpListener();
            l.Prefixes.Add("http://127.0.0.1:" + port + "/");
            l.Start();
            new Thread(() => Accept(l)) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            var l = listener;
            listener = null;
            if (l != null) l.Close();
        }

        public void Dispose() { Stop(); }

        void Accept(HttpListener l)
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = l.GetContext(); }
                catch { if (l.IsListening) continue; return; }
                var line = c.Request.HttpMethod + " " + c.Request.RawUrl;
                lock (requests) requests.Add(line);
                if (Log != null) Log(line);
                ThreadPool.QueueUserWorkItem(_ => Handle(c));
            }
        }

        void Handle(HttpListenerContext c)
        {
            var r = c.Response;
            try { Route(c.Request, r); }
            catch (Fail f) { Json(r, f.Status, new { error = f.Code, error_description = f.Message }); }
            catch (Exception e) { try { Send(r, 500, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(e.Message)); } catch { } }
            finally { try { r.Close(); } catch { } }
        }

        void Route(HttpListenerRequest q, HttpListenerResponse r)
        {
            var path = q.Url.AbsolutePath;
            if (q.HttpMethod == "POST" && path == Auth + "token") { Token(Form(q), r); return; }
            if (q.HttpMethod == "POST" && path == Auth + "logout")
            {
                lock (sync) refresh.Remove(Get(Form(q), "refresh_token") ?? "");
                r.StatusCode = 204;
                return;
            }
            Authorize(q, r);
            var s = path.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            if (q.HttpMethod != "GET") throw NotFound();
            if (s.Length == 1 && s[0] == "vehicles")
                Json(r, 200, new { items = Dirs(Path.Combine(data, "vehicles")).Select(d => new { vin = Path.GetFileName(d), lastActivityDate = Last(d) }) });
            else if (s.Length == 1 && s[0] == "drivers")
                Json(r, 200, new { items = Dirs(Path.Combine(data, "drivers")).SelectMany(c => Dirs(c).Select(d => new {
                    cardNumber = Path.GetFileName(d), countryCode = "0x" + Path.GetFileName(c).Substring(2).ToUpperInvariant(), lastDownloadDate = Last(d) })) });
            else if (s.Length == 3 && s[2] == "files" && (s[0] == "vehicles" || s[0] == "drivers"))
                Files(q, r, s[0] == "vehicles", s[1]);
            else if (s.Length == 2 && s[0] == "nextDesktopAppVersion")
            {
                Version cur;
                if (!Version.TryParse(s[1], out cur)) throw new Fail(400, "invalid_version", "Not a version: " + s[1]);
                cur = new Version(cur.Major, cur.Minor, Math.Max(cur.Build, 0));
                var next = Versions().Where(v => v.Number > cur).OrderBy(v => v.Number).FirstOrDefault();
                if (next == null) r.StatusCode = 204;
                else Json(r, 200, new { next.versionId, next.major, next.minor, next.patch, next.updateMandatory });
            }
            else if (s.Length == 3 && s[0] == "nextDesktopAppVersion" && s[2] == "installer")
            {
                var v = Versions().FirstOrDefault(x => x.versionId.ToString(Inv) == s[1]);
                if (v == null) throw NotFound();
                Send(r, 200, "application/octet-stream", File.ReadAllBytes(Path.Combine(data, v.installer)));
            }
            else throw NotFound();
        }

        void Token(Dictionary<string, string> f, HttpListenerResponse r)
        {
            var grant = Get(f, "grant_type");
            if (grant == "password")
            {
                var users = JObject.Parse(File.ReadAllText(Path.Combine(data, "users.json")));
                var password = (string)users[Get(f, "username") ?? ""];
                if (password == null || password != Get(f, "password")) throw new Fail(400, "invalid_grant", "Invalid user credentials");
            }
            else if (grant == "refresh_token")
            {
                lock (sync)
                    if (!refresh.Contains(Get(f, "refresh_token") ?? "")) throw new Fail(400, "invalid_grant", "Invalid refresh token");
            }
            else throw new Fail(400, "unsupported_grant_type", "Unsupported grant type: " + grant);
            string a = Guid.NewGuid().ToString("N"), rt = Guid.NewGuid().ToString("N");
            lock (sync) { access[a] = DateTime.UtcNow.AddSeconds(seconds); refresh.Add(rt); }
            // The token answer carries only the two tokens, while an OAuth 2.0 token endpoint also
            // returns token_type and usually expires_in. Here the access token's lifetime is kept
            // only in the access map and shows up as a 401 once it passes.
            Json(r, 200, new { access_token = a, refresh_token = rt });
        }

        void Authorize(HttpListenerRequest q, HttpListenerResponse r)
        {
            var h = q.Headers["Authorization"] ?? "";
            DateTime expiry;
            bool ok;
            lock (sync)
                ok = h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && access.TryGetValue(h.Substring(7).Trim(), out expiry) && DateTime.UtcNow < expiry;
            if (ok) return;
            r.AddHeader("WWW-Authenticate", "Bearer error=\"invalid_token\"");
            throw new Fail(401, "invalid_token", "Token expired or invalid");
        }

        void Files(HttpListenerRequest q, HttpListenerResponse r, bool vehicle, string id)
        {
            string pre = vehicle ? "activityDate-" : "downloadDate-", fromText = q.QueryString[pre + "from"], toText = q.QueryString[pre + "to"], format = q.QueryString["format"];
            if (!new[] { "DDD", "TGD", vehicle ? "V1" : "C1" }.Contains(format)) throw new Fail(400, "invalid_format", "Unknown format: " + format);
            DateTime? from = Bound(fromText), to = Bound(toText);
            var parents = vehicle ? new[] { Path.Combine(data, "vehicles") }
                : Dirs(Path.Combine(data, "drivers")).Where(c => string.Equals(Path.GetFileName(c), q.QueryString["countryCode"], StringComparison.OrdinalIgnoreCase));
            var dir = parents.SelectMany(Dirs).FirstOrDefault(d => Path.GetFileName(d) == id);
            if (dir == null) throw NotFound();
            var change = Path.Combine(dir, "generation-change.txt");
            if (vehicle && File.Exists(change))
            {
                var c = DateTime.ParseExact(File.ReadAllText(change).Trim(), "yyyy-MM-dd", Inv);
                if ((from == null || from < c) && (to == null || to > c))
                    throw new Fail(409, "mixed_generation", "A different tachograph generation was detected on " + c.ToString("yyyy-MM-dd", Inv));
            }
            var list = Dated(dir).Where(x => (from == null || x.Item1 >= from) && (to == null || x.Item1 < to)).Select(x => x.Item2).ToList();
            if (list.Count == 0) { r.StatusCode = 204; return; }
            if (list.Count == 1) { Attach(r, Path.GetFileName(list[0]), File.ReadAllBytes(list[0])); return; }
            var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                foreach (var f in list)
                    using (var e = zip.CreateEntry(Path.GetFileName(f)).Open()) { var b = File.ReadAllBytes(f); e.Write(b, 0, b.Length); }
            Attach(r, id + "_" + fromText + "_" + toText + ".zip", ms.ToArray());
        }

        List<Ver> Versions() { return JsonConvert.DeserializeObject<List<Ver>>(File.ReadAllText(Path.Combine(data, "versions.json"))); }

        static IEnumerable<string> Dirs(string dir)
        {
            return Directory.Exists(dir) ? Directory.GetDirectories(dir).OrderBy(d => d, StringComparer.Ordinal) : Enumerable.Empty<string>();
        }

        // Files named yyyy-MM-dd.<ext>, oldest first; other files (generation-change.txt) are skipped.
        static IEnumerable<Tuple<DateTime, string>> Dated(string dir)
        {
            return Directory.GetFiles(dir).Select(f => Tuple.Create(Date(Path.GetFileNameWithoutExtension(f)), f))
                .Where(x => x.Item1 != null).Select(x => Tuple.Create(x.Item1.Value, x.Item2)).OrderBy(x => x.Item1).ThenBy(x => x.Item2, StringComparer.Ordinal);
        }

        static string Last(string dir)
        {
            var last = Dated(dir).LastOrDefault();
            return last == null ? null : last.Item1.ToString("yyyy-MM-dd", Inv);
        }

        static DateTime? Date(string s)
        {
            DateTime d;
            return DateTime.TryParseExact(s, "yyyy-MM-dd", Inv, DateTimeStyles.None, out d) ? d : (DateTime?)null;
        }

        static DateTime? Bound(string s)
        {
            return string.IsNullOrEmpty(s) ? (DateTime?)null : Date(s) ?? throw new Fail(400, "invalid_date", "Not a date (yyyy-MM-dd): " + s);
        }

        static Dictionary<string, string> Form(HttpListenerRequest q)
        {
            string body;
            using (var reader = new StreamReader(q.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            Func<string, string> decode = x => Uri.UnescapeDataString(x.Replace('+', ' '));
            var form = new Dictionary<string, string>();
            foreach (var p in body.Split('&').Where(p => p.Length > 0))
            {
                var i = p.IndexOf('=');
                form[decode(i < 0 ? p : p.Substring(0, i))] = i < 0 ? "" : decode(p.Substring(i + 1));
            }
            return form;
        }

        static string Get(Dictionary<string, string> d, string key)
        {
            string v;
            return d.TryGetValue(key, out v) ? v : null;
        }

        static Fail NotFound() { return new Fail(404, "not_found", "Not found"); }

        static void Attach(HttpListenerResponse r, string name, byte[] body)
        {
            r.AddHeader("Content-Disposition", "attachment; filename=\"" + name + "\"");
            Send(r, 200, "application/octet-stream", body);
        }

        static void Json(HttpListenerResponse r, int status, object o)
        {
            var text = JsonConvert.SerializeObject(o, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            Send(r, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(text));
        }

        static void Send(HttpListenerResponse r, int status, string type, byte[] body)
        {
            r.StatusCode = status;
            r.ContentType = type;
            r.ContentLength64 = body.Length;
            r.OutputStream.Write(body, 0, body.Length);
        }
    }

    class Fail : Exception
    {
        public readonly int Status;
        public readonly string Code;
        public Fail(int status, string code, string message) : base(message) { Status = status; Code = code; }
    }

    class Ver
    {
        public long versionId { get; set; }
        public int major { get; set; }
        public int minor { get; set; }
        public int patch { get; set; }
        public bool updateMandatory { get; set; }
        public string installer { get; set; }
        public Version Number { get { return new Version(major, minor, patch); } }
    }
}
