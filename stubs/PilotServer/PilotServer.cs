// A plain stand-in for the telvirel server, a game's server that also commands the PS5 machines
// and can't be had here. It is written from what AppWindow and BrowserSignIn send and read, and
// does the work for real on in-memory state: accounts, sign-ins, the browser handoff, the wallet
// and paid sessions on the named games. Every account starts with no game time; only Credit, which
// a test calls in-process, adds any. A session connects for two seconds (there is no PS5 here),
// then runs until it is ended or its time runs out.
// Start: PilotServer.exe PORT EMAIL PASSWORD GAME [GAME…]
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace TelviRel.Stubs {
    public sealed class PilotServer : IDisposable {
        private const string SessionCookie = "telvirel_pilot_session";
        private const long ConnectMilliseconds = 2000;
        private const string Hex64 = "^[a-f0-9]{64}$";
        private sealed class Account { public string Password; public long Milliseconds; }
        private sealed class Session { public string Id, Email, Game, State = "connecting", Reason; public long Created, Charged; public long? Deadline; }
        private sealed class Handoff { public string Challenge, State, Code, Email; public int Port; }
        private sealed class Refusal : Exception { public readonly int Status; public Refusal(int status, string message) : base(message) { Status = status; } }

        private readonly object gate = new object();
        private readonly HttpListener listener = new HttpListener();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        private readonly Dictionary<string, Handoff> handoffs = new Dictionary<string, Handoff>();
        private readonly List<Session> sessions = new List<Session>();
        private readonly string[] games;
        public readonly string Address;

        public static void Main(string[] args) {
            if (args.Length < 4) { Console.Error.WriteLine("PilotServer.exe PORT EMAIL PASSWORD GAME [GAME…]"); Environment.Exit(2); }
            PilotServer server = new PilotServer(int.Parse(args[0]), args[1], args[2], args.Skip(3).ToArray());
            Console.WriteLine("Стенд-ин сервера telvirel слушает " + server.Address + " (Ctrl+C — остановить)");
            Thread.Sleep(Timeout.Infinite);
        }

        public PilotServer(int port, string email, string password, params string[] games) {
            accounts[email] = new Account { Password = password }; this.games = games;
            Address = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(Address + "/"); listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>The only way game time is added: a test's own in-process call.</summary>
        public void Credit(string email, int seconds) { lock (gate) accounts[email].Milliseconds += seconds * 1000L; }
        /// <summary>How many sign-ins the server still accepts.</summary>
        public int SignedIn { get { lock (gate) return tokens.Count; } }
        /// <summary>The state of the account's latest session, or null before the first.</summary>
        public string SessionState(string email) { lock (gate) { Advance(); Session last = sessions.LastOrDefault(item => item.Email == email); return last == null ? null : last.State; } }
        public void Dispose() { listener.Close(); }

        private void Serve() {
            for (;;) {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(delegate { Handle(context); });
            }
        }

        private void Handle(HttpListenerContext context) {
            HttpListenerResponse response = context.Response; object answer;
            try { lock (gate) { Advance(); answer = Route(context.Request, response); } }
            catch (Refusal refusal) { response.StatusCode = refusal.Status; answer = new { error = refusal.Message }; }
            catch (Exception) { response.StatusCode = 400; answer = new { error = "Неверный запрос." }; }
            // Pages come back as HTML text, everything else as JSON.
            string page = answer as string;
            byte[] body = Encoding.UTF8.GetBytes(page ?? json.Serialize(answer));
            response.ContentType = page != null ? "text/html; charset=utf-8" : "application/json; charset=utf-8";
            try { response.ContentLength64 = body.Length; response.OutputStream.Write(body, 0, body.Length); response.Close(); } catch (Exception) { }
        }

        private object Route(HttpListenerRequest request, HttpListenerResponse response) {
            string route = request.HttpMethod + " " + request.Url.AbsolutePath;
            Cookie cookie = request.Cookies[SessionCookie]; string email;
            if (cookie == null || !tokens.TryGetValue(cookie.Value, out email)) email = null;
            switch (route) {
                case "GET /": return SitePage;
                case "POST /site/windows": return Approve(Form(request), response);
                case "GET /play/": return PlayPage(email, request.QueryString["session"], request.QueryString["settings"] != null);
                case "GET /api/me": return new { user = email == null ? null : new { email } };
            }
            Dictionary<string, object> data = request.HttpMethod == "POST" ? Body(request) : null;
            switch (route) {
                case "POST /api/auth/login": {
                    Account account; string login = Value(data, "email").Trim();
                    if (!accounts.TryGetValue(login, out account) || account.Password != Value(data, "password")) throw new Refusal(401, "Неверная почта или пароль.");
                    return SignIn(login, response);
                }
                case "POST /api/auth/logout": if (cookie != null) tokens.Remove(cookie.Value); return new { };
                case "POST /api/auth/windows/start": {
                    string challenge = Value(data, "challenge"), state = Value(data, "state"); int port = Convert.ToInt32(data["port"]);
                    if (!Regex.IsMatch(challenge, Hex64) || !Regex.IsMatch(state, Hex64) || port < 1 || port > 65535) throw new Refusal(400, "Неверный запрос входа.");
                    string id = Random(); handoffs[id] = new Handoff { Challenge = challenge, State = state, Port = port };
                    return new { request = id };
                }
                case "POST /api/auth/windows/exchange": {
                    Handoff pending = Pending(data);
                    if (pending == null || pending.Code == null || pending.Code != Value(data, "code")) throw new Refusal(400, "Вход не подтверждён. Попробуй ещё раз.");
                    handoffs.Remove(Value(data, "request"));
                    return SignIn(pending.Email, response);
                }
                case "POST /api/auth/windows/cancel": if (Pending(data) != null) handoffs.Remove(Value(data, "request")); return new { };
            }
            if (email == null) throw new Refusal(401, "Войди в аккаунт telvirel.");
            Account player = accounts[email]; Session active = sessions.FirstOrDefault(item => item.Email == email && item.State != "ended");
            switch (route) {
                case "GET /api/wallet": return new { availableSeconds = Seconds(player) };
                case "GET /api/pilot":
                    return new {
                        relayReady = true, availableSeconds = Seconds(player), session = Json(active),
                        games = games.Select(title => new { title, status = sessions.Any(item => item.Game == title && item.Email != email && item.State != "ended") ? "busy" : "available" })
                    };
                case "POST /api/pilot/sessions": {
                    if (active != null) return new { created = false, session = Json(active) };
                    string game = Value(data, "game");
                    if (!games.Contains(game)) throw new Refusal(404, "Такой игры нет.");
                    if (sessions.Any(item => item.Game == game && item.State != "ended")) throw new Refusal(409, "PS5 с этой игрой занята. Попробуй позже.");
                    if (Seconds(player) < 1) throw new Refusal(402, "Игровое время закончилось. Пополни его на сайте.");
                    Session created = new Session { Id = Random(), Email = email, Game = game, Created = Now() };
                    sessions.Add(created);
                    return new { created = true, session = Json(created) };
                }
            }
            Match action = Regex.Match(route, "^POST /api/pilot/sessions/([^/]+)/(heartbeat|present|end|reject-surface)$");
            Session session = action.Success ? sessions.FirstOrDefault(item => item.Id == action.Groups[1].Value && item.Email == email) : null;
            if (session == null) throw new Refusal(404, action.Success ? "Сеанс не найден." : "Не найдено.");
            switch (action.Groups[2].Value) {
                case "end": session.State = "ended"; break;
                case "reject-surface":
                    // The player is not charged for a PS5 that never showed.
                    if (session.State == "running") player.Milliseconds += session.Charged - session.Created - ConnectMilliseconds;
                    if (session.State != "ended") { session.State = "ended"; session.Reason = "launch-error"; }
                    break;
            }
            return new { availableSeconds = Seconds(player), session = Json(session) };
        }

        /// <summary>
        /// Moves every session on to now: connecting turns running after two seconds with the
        /// balance as its time, and running time is charged until the deadline ends it.
        /// </summary>
        private void Advance() {
            long now = Now();
            foreach (Session item in sessions) {
                Account account = accounts[item.Email];
                if (item.State == "connecting" && now >= item.Created + ConnectMilliseconds) {
                    item.State = "running"; item.Charged = item.Created + ConnectMilliseconds; item.Deadline = item.Charged + account.Milliseconds;
                }
                if (item.State != "running") continue;
                long until = Math.Min(now, item.Deadline.Value);
                account.Milliseconds -= until - item.Charged; item.Charged = until;
                if (now >= item.Deadline.Value) { item.State = "ended"; item.Reason = "time-limit"; }
            }
        }

        private object SignIn(string email, HttpListenerResponse response) {
            string token = Random(); tokens[token] = email;
            response.AddHeader("Set-Cookie", SessionCookie + "=" + token + "; Path=/; HttpOnly");
            return new { user = new { email } };
        }

        /// <summary>The handoff named by request, when the verifier's hex SHA-256 is its challenge.</summary>
        private Handoff Pending(Dictionary<string, object> data) {
            Handoff pending; if (!handoffs.TryGetValue(Value(data, "request"), out pending)) return null;
            using (SHA256 hash = SHA256.Create()) return Hex(hash.ComputeHash(Encoding.ASCII.GetBytes(Value(data, "verifier")))) == pending.Challenge ? pending : null;
        }

        /// <summary>
        /// The site's form: checks the account (or creates it, to register) and sends the browser to
        /// the app's loopback callback with a one-time code.
        /// </summary>
        private object Approve(NameValueCollection form, HttpListenerResponse response) {
            Handoff pending; string email = (form["email"] ?? "").Trim(), password = form["password"] ?? ""; Account account;
            if (!handoffs.TryGetValue(form["request"] ?? "", out pending) || pending.Code != null) throw new Refusal(404, "Запрос входа не найден. Начни вход в приложении ещё раз.");
            if (form["mode"] == "register") {
                if (email.Length == 0 || password.Length == 0) throw new Refusal(400, "Укажи почту и пароль.");
                if (accounts.ContainsKey(email)) throw new Refusal(409, "Аккаунт с этой почтой уже есть.");
                accounts[email] = new Account { Password = password };
            } else if (!accounts.TryGetValue(email, out account) || account.Password != password) throw new Refusal(401, "Неверная почта или пароль.");
            pending.Email = email; pending.Code = Random();
            response.StatusCode = 302;
            response.RedirectLocation = "http://127.0.0.1:" + pending.Port + "/telvirel-sign-in?code=" + pending.Code + "&state=" + pending.State;
            return "";
        }

        // The hash never reaches the server, so the page's script reads the mode and request from it.
        private const string SitePage = "<!doctype html><html lang=\"ru\"><meta charset=\"utf-8\"><title>telvirel</title><body>" +
            "<h1 id=\"title\">Вход в telvirel</h1><form method=\"post\" action=\"/site/windows\"><input type=\"hidden\" name=\"mode\" value=\"login\"><input type=\"hidden\" name=\"request\">" +
            "<p><label>Почта <input name=\"email\" type=\"email\" required></label></p><p><label>Пароль <input name=\"password\" type=\"password\" required></label></p><button>Подтвердить</button></form>" +
            "<script>var m = /^#\\/(login|register)\\?windows=([a-f0-9]{64})$/.exec(location.hash), f = document.forms[0];" +
            "if (m) { f.mode.value = m[1]; f.request.value = m[2]; if (m[1] == \"register\") document.getElementById(\"title\").textContent = \"Новый аккаунт telvirel\"; }</script></body></html>";

        private string PlayPage(string email, string id, bool settings) {
            Session session = sessions.FirstOrDefault(item => item.Id == id && item.Email == email);
            string text = email == null ? "Гость. Войди в аккаунт telvirel на сайте." : "Аккаунт: " + WebUtility.HtmlEncode(email) + (session == null ? "" : ". Игра: " + WebUtility.HtmlEncode(session.Game));
            return "<!doctype html><html lang=\"ru\"><meta charset=\"utf-8\"><title>telvirel</title><body><h1>" + (settings ? "Настройки игры" : "Игра") + "</h1><p>" + text + "</p></body></html>";
        }

        private object Json(Session session) {
            if (session == null) return null;
            return new { id = session.Id, game = session.Game, state = session.State, transport = "webrtc", deadline = session.Deadline, reason = session.Reason };
        }
        private Dictionary<string, object> Body(HttpListenerRequest request) {
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8)) return json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd()) ?? new Dictionary<string, object>();
        }
        private static NameValueCollection Form(HttpListenerRequest request) {
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8)) return HttpUtility.ParseQueryString(reader.ReadToEnd());
        }
        private static string Value(Dictionary<string, object> data, string key) { object value; return data != null && data.TryGetValue(key, out value) ? Convert.ToString(value) : ""; }
        private static long Seconds(Account account) { return account.Milliseconds / 1000; }
        private static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
        private static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }
        private static string Random() { byte[] bytes = new byte[32]; using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(bytes); return Hex(bytes); }
    }
}
