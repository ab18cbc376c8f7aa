using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using TelviRel.Stubs;
using Xunit;

namespace TelviRel.Windows.Tests {
    public class PlayTests {
        [Fact]
        public void PlayRunsOnPaidTimeAndEnds() {
            using (PilotServer pilot = Ui.Pilot()) using (Ui ui = new Ui(pilot.Address)) {
                ui.SignIn(false);
                ui.Wait(() => ui.Find("Игровое время закончилось."));
                Control play = ui.Find("Играть");
                Assert.False(ui.Do(() => play.Enabled));

                // Three seconds: connecting, then running until the time runs out.
                pilot.Credit(Ui.Email, 3);
                ui.Wait(() => ui.Find("PS5 свободна. Можно играть."));
                ui.Click("Играть");
                ui.Wait(() => ui.Find("Подключаем назначенную PS5…", true));
                ui.Wait(() => ui.Find(item => item.Text.Contains("Аккаунт: " + Ui.Email + ". Игра: " + Ui.Game)));
                // Connecting time is not charged: Advance starts the clock at Created + 2000 and
                // sets Deadline 3000 ms after that, so the countdown runs from 3 s down to 1 s.
                ui.Wait(() => ui.Find(item => Regex.IsMatch(item.Text, "^Идёт игра  ·  Осталось 0 мин [1-3] с$"), true));
                ui.Wait(() => ui.Find("Игровое время закончилось."));
                // Advance ended the session at its deadline with reason time-limit, and the
                // balance was spent down to 0.
                Assert.Equal("ended", pilot.SessionState(Ui.Email));
                Assert.Null(ui.Find(item => item is WebView2, true));

                pilot.Credit(Ui.Email, 120);
                ui.Wait(() => ui.Find("PS5 свободна. Можно играть."));
                ui.Click("Играть");
                // With 120 000 ms the countdown starts at 2 min 0 s, so the pattern accepts
                // anything from 2:00 down to 1:50.
                ui.Wait(() => ui.Find(item => Regex.IsMatch(item.Text, "^Идёт игра  ·  Осталось (1 мин 5\\d|2 мин 0) с$"), true));
                ui.Click("Завершить", true);
                ui.Wait(() => ui.Find("Сеанс завершён."));
                Assert.Equal("ended", pilot.SessionState(Ui.Email));
            }
        }

        [Fact]
        public void ClosingTheWindowEndsTheSession() {
            using (PilotServer pilot = Ui.Pilot()) {
                using (Ui ui = new Ui(pilot.Address)) {
                    ui.SignIn(false); pilot.Credit(Ui.Email, 60);
                    ui.Wait(() => ui.Find("PS5 свободна. Можно играть."));
                    ui.Click("Играть");
                    ui.Wait(() => ui.Find("Подключаем назначенную PS5…", true));
                }
                // A 60 s balance cannot run out here, so the state can only be ended by a POST to
                // the session's end or reject-surface route.
                Assert.Equal("ended", pilot.SessionState(Ui.Email));
            }
        }
    }
}
