// Stand-in for OdakYKS's web service, for running and testing off the real one: it answers exactly the calls that
// MainForm makes (auth, sessions, exams, topics, planner, announcements, leaderboard), with its state in memory.
// Usage: mono ApiServer.exe [prefix], e.g. http://127.0.0.1:5080/
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace OdakYKSApiStub
{
    public class User
    {
        public string Password, DisplayName, Email, Track; public int DailyGoalMin;
        public Dictionary<string, Dictionary<string, object>> Sessions = new Dictionary<string, Dictionary<string, object>>(), Exams = new Dictionary<string, Dictionary<string, object>>();
        public Dictionary<string, object> Topics = new Dictionary<string, object>();
        public object Planner = new object[0];
    }

    public class ApiServer
    {
        private class ApiError : Exception { public readonly int Status; public ApiError(int status, string msg) : base(msg) { Status = status; } }

        private readonly HttpListener Listener = new HttpListener();
        private readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 10 * 1024 * 1024 };
        public readonly Dictionary<string, User> Users = new Dictionary<string, User>();
        private static readonly Dictionary<string, object> Ok = new Dictionary<string, object> { { "ok", true } };
        private readonly Dictionary<string, string> Tokens = new Dictionary<string, string>();
        private readonly string AnnouncementsPath = Path.Combine(Path.GetDirectoryName(typeof(ApiServer).Assembly.Location), "announcements.json");

        public ApiServer(string prefix) { Listener.Prefixes.Add(prefix); }

        public void Start() { Listener.Start(); Accept(); }
        private void Accept() { Listener.BeginGetContext(ar => { try { var c = Listener.EndGetContext(ar); Accept(); Handle(c); } catch { } }, null); }
        public void Stop() { Listener.Close(); }

        private void Handle(HttpListenerContext c)
        {
            int status = 200; object result;
            try {
                string body; using (var sr = new StreamReader(c.Request.InputStream, Encoding.UTF8)) body = sr.ReadToEnd();
                var req = string.IsNullOrWhiteSpace(body) ? new Dictionary<string, object>() : Json.Deserialize<Dictionary<string, object>>(body);
                string auth = c.Request.Headers["Authorization"] ?? "", token = auth.StartsWith("Bearer ") ? auth.Substring(7) : "";
                lock (Users) result = Route(c.Request.HttpMethod, c.Request.Url.AbsolutePath, c.Request.QueryString, req, token);
            } catch (ApiError e) { status = e.Status; result = new Dictionary<string, object> { { "error", e.Message } }; }
            catch (Exception e) { status = 400; result = new Dictionary<string, object> { { "error", e.Message } }; }
            var bytes = Encoding.UTF8.GetBytes(Json.Serialize(result));
            c.Response.StatusCode = status; c.Response.ContentType = "application/json; charset=utf-8"; c.Response.ContentLength64 = bytes.Length;
            c.Response.OutputStream.Write(bytes, 0, bytes.Length); c.Response.Close();
        }

        private object Route(string method, string path, System.Collections.Specialized.NameValueCollection query, Dictionary<string, object> req, string token)
        {
            string route = method + " " + path;
            if (route == "POST /api/auth/register") {
                string u = Str(req, "username");
                if (u == "" || Str(req, "password") == "") throw new ApiError(400, "Kullanıcı adı ve şifre gerekli.");
                if (Users.ContainsKey(u)) throw new ApiError(409, "Bu kullanıcı adı alınmış.");
                Users[u] = new User { Password = Str(req, "password"), DisplayName = Str(req, "displayName") == "" ? u : Str(req, "displayName"), Email = Str(req, "email"), Track = Str(req, "track") == "" ? "SAY" : Str(req, "track"), DailyGoalMin = req.ContainsKey("dailyGoalMin") ? Convert.ToInt32(req["dailyGoalMin"]) : 240 };
                return Login(u);
            }
            if (route == "POST /api/auth/login") {
                string u = Str(req, "username");
                if (!Users.ContainsKey(u) || Users[u].Password != Str(req, "password")) throw new ApiError(401, "Kullanıcı adı veya şifre hatalı.");
                return Login(u);
            }
            if (route == "GET /api/announcements/active") return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(AnnouncementsPath, Encoding.UTF8));
            if (route == "GET /api/leaderboard") return Leaderboard(query["period"] ?? "daily", query["track"] ?? "ALL");

            if (!Tokens.ContainsKey(token)) throw new ApiError(401, "Oturum gerekli.");
            var user = Users[Tokens[token]];
            if (route == "POST /api/sessions") { string id = Str(req, "clientId"); if (!user.Sessions.ContainsKey(id)) user.Sessions[id] = req; return Ok; }
            if (route == "POST /api/exams") { string id = Str(req, "id"); if (!user.Exams.ContainsKey(id)) user.Exams[id] = req; return Ok; }
            if (route == "PUT /api/topics") { user.Topics = (req.ContainsKey("completed") ? req["completed"] : null) as Dictionary<string, object> ?? new Dictionary<string, object>(); return Ok; }
            if (route == "PUT /api/planner") { user.Planner = req.ContainsKey("items") ? req["items"] ?? new object[0] : new object[0]; return Ok; }
            throw new ApiError(404, "Bulunamadı: " + route);
        }

        private Dictionary<string, object> Login(string u)
        {
            string token = Guid.NewGuid().ToString("N"); Tokens[token] = u;
            return new Dictionary<string, object> { { "token", token }, { "user", new Dictionary<string, object> { { "displayName", Users[u].DisplayName }, { "track", Users[u].Track } } } };
        }

        /// <summary>
        /// Each user's session seconds whose dayKey falls in the period: today, the last 7 days or the last 30 days.
        /// dayKey is "yyyy-MM-dd", so the text compares in date order.
        /// </summary>
        private Dictionary<string, object> Leaderboard(string period, string track)
        {
            int days = period == "weekly" ? 7 : period == "monthly" ? 30 : 1;
            string from = DateTime.Today.AddDays(1 - days).ToString("yyyy-MM-dd"), to = DateTime.Today.ToString("yyyy-MM-dd");
            var rows = Users.Values.Where(u => track == "ALL" || u.Track == track)
                .Select(u => new { u, sec = u.Sessions.Values.Where(s => string.CompareOrdinal(Str(s, "dayKey"), from) >= 0 && string.CompareOrdinal(Str(s, "dayKey"), to) <= 0).Sum(s => Convert.ToInt64(s["durationSec"])) })
                .Where(x => x.sec > 0).OrderByDescending(x => x.sec).ToList();
            return new Dictionary<string, object> { { "leaderboard", rows.Select((x, i) => new Dictionary<string, object> { { "rank", i + 1 }, { "displayName", x.u.DisplayName }, { "track", x.u.Track }, { "totalSec", x.sec } }).ToList() } };
        }

        private static string Str(Dictionary<string, object> d, string k) => d.ContainsKey(k) && d[k] != null ? Convert.ToString(d[k]) : "";

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
            new ApiServer(prefix).Start(); Console.WriteLine("OdakYKS API stand-in listening on " + prefix);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
