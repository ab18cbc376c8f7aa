using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using TelviRel.Stubs;
using Xunit;

namespace TelviRel.Windows.Tests {
    public class SignInTests {
        [Fact]
        public void PasswordSignInShowsDashboardOrTheReason() {
            using (PilotServer pilot = Ui.Pilot()) using (Ui ui = new Ui(pilot.Address)) {
                ui.Click("Войти");
                ui.WaitFor(() => ui.Text("Статус входа") == "Укажи почту и пароль.");
                ui.Type("Почта", Ui.Email); ui.Type("Пароль", "wrong"); ui.Click("Войти");
                // This is the exact text the login route refuses with, together with status 401.
                ui.WaitFor(() => ui.Text("Статус входа") == "Неверная почта или пароль.");
                ui.SignIn(false);
                Assert.NotNull(ui.Find(Ui.Email));
                Assert.NotNull(ui.Find("0 мин 0 с"));
            }
        }

        [Fact]
        public void RememberedLoginIsRestoredAndUncheckedKeepsNone() {
            // The port is kept so that the second server below listens at the address the app
            // already has. Because pilot is reassigned, try/finally disposes whichever server is
            // current.
            PilotServer pilot = Ui.Pilot(); int port = new Uri(pilot.Address).Port;
            try {
                using (Ui ui = new Ui(pilot.Address)) ui.SignIn(true);
                using (Ui ui = new Ui(pilot.Address)) ui.Wait(() => ui.Find("Игровое время"));
                // A new server knows no sign-in, so the saved one is refused and removed.
                pilot.Dispose(); pilot = Ui.Pilot(port);
                using (Ui ui = new Ui(pilot.Address)) { ui.WaitFor(() => ui.Text("Статус входа") == "Срок входа истёк. Войди ещё раз."); ui.SignIn(false); }
                // The last sign-in left remember unchecked, so a fresh window shows no status:
                // nothing is restored and nothing is refused.
                using (Ui ui = new Ui(pilot.Address)) Assert.Equal("", ui.Text("Статус входа"));
            } finally { pilot.Dispose(); }
        }

        [Fact]
        public void LogoutFromSettingsEndsTheServerSignIn() {
            using (PilotServer pilot = Ui.Pilot()) using (Ui ui = new Ui(pilot.Address)) {
                ui.SignIn(false);
                // SignedIn counts live tokens, and the logout route removes the one named by the
                // cookie.
                Assert.Equal(1, pilot.SignedIn);
                ui.Click("Настройки игры"); ui.Click("Выйти из аккаунта");
                ui.Wait(() => ui.Find("Вход в аккаунт"));
                ui.WaitFor(() => pilot.SignedIn == 0);
            }
        }

        /// <summary>
        /// Mono's Process.Start(url) reaches no browser here, so the test plays the browser: the
        /// site's form, then its redirect to the loopback callback.
        /// </summary>
        [Fact]
        public async Task BrowserHandoffGivesSignedInCookie() {
            using (PilotServer pilot = Ui.Pilot()) using (BrowserSignIn handoff = new BrowserSignIn()) using (CancellationTokenSource cancel = new CancellationTokenSource(TimeSpan.FromSeconds(30))) {
                CookieContainer cookies = new CookieContainer();
                // The server stores the handoff under a new request id only when challenge and
                // state are 64 lowercase hex characters and port is between 1 and 65535.
                string request = (string)Json(pilot.Address + "/api/auth/windows/start", new { challenge = handoff.Challenge, state = handoff.State, port = handoff.Port }, cookies)["request"];
                Task<string> code = Task.Run(() => handoff.WaitForCode(cancel.Token));
                string loopback = "http://127.0.0.1:" + handoff.Port + "/telvirel-sign-in?code=" + new string('c', 64) + "&state=" + new string('a', 64);
                // A callback with a made-up code and a state of all a's gets 404. After 300 ms the
                // wait for the code is still pending.
                Assert.Equal(404, Send(loopback, null, null, null).Item1);
                await Task.Delay(300);
                Assert.False(code.IsCompleted);

                // Approve checks the password and puts a one-time code on the handoff. It then
                // answers 302 to the loopback callback with that code and the handoff's state.
                Tuple<int, string, string> approval = Send(pilot.Address + "/site/windows", "mode=login&request=" + request + "&email=" + Uri.EscapeDataString(Ui.Email) + "&password=" + Ui.Password, "application/x-www-form-urlencoded", null);
                Assert.Equal(302, approval.Item1);
                Task<Tuple<int, string, string>> browser = Task.Run(() => Send(approval.Item3, null, null, null));
                // The exchange passes only when the code matches and the verifier's hex SHA-256
                // equals the challenge. It sets the session cookie in cookies, which /api/me then
                // reads.
                Json(pilot.Address + "/api/auth/windows/exchange", new { request, code = await code, verifier = handoff.Verifier }, cookies);
                Assert.Equal(Ui.Email, ((Dictionary<string, object>)Json(pilot.Address + "/api/me", null, cookies)["user"])["email"]);
                handoff.Complete(true);
                Assert.Equal(200, (await browser).Item1);
            }
        }

        private static Dictionary<string, object> Json(string url, object payload, CookieContainer cookies) {
            Tuple<int, string, string> answer = Send(url, payload == null ? null : new JavaScriptSerializer().Serialize(payload), "application/json", cookies);
            Assert.Equal(200, answer.Item1);
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(answer.Item2);
        }

        /// <summary>Status, body and Location of one request, posting the body when there is one.</summary>
        private static Tuple<int, string, string> Send(string url, string body, string type, CookieContainer cookies) {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // Without auto redirect, a 302 and its Location come back unchanged, and with no proxy
            // the loopback calls go out directly.
            request.AllowAutoRedirect = false; request.Proxy = null; request.CookieContainer = cookies ?? new CookieContainer();
            if (body != null) { request.Method = "POST"; request.ContentType = type; byte[] data = Encoding.UTF8.GetBytes(body); using (Stream stream = request.GetRequestStream()) stream.Write(data, 0, data.Length); }
            HttpWebResponse response;
            // A WebException that carries an HTTP response still yields its status and body, so
            // 4xx answers can be asserted.
            try { response = (HttpWebResponse)request.GetResponse(); } catch (WebException error) { response = (HttpWebResponse)error.Response; }
            using (response) using (StreamReader reader = new StreamReader(response.GetResponseStream())) return Tuple.Create((int)response.StatusCode, reader.ReadToEnd(), response.Headers["Location"]);
        }
    }
}
