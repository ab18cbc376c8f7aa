/*
 * Opens the game settings dialog without signing in. It checks that the embedded view loads the
 * server's play page with settings=1 and stays on that origin.
 */
using System;
using Microsoft.Web.WebView2.WinForms;
using TelviRel.Stubs;
using Xunit;

namespace TelviRel.Windows.Tests {
    /// <summary>The settings dialog's page through the WebView2 stand-in, from the stand-in server.</summary>
    public class SettingsPageTests {
        private static WebView2 OpenSettings(Ui ui) {
            ui.Click("Настройки игры");
            ui.Wait(() => ui.Find(item => item.Text.StartsWith("Настройки игры\r\nГость.")));
            return (WebView2)ui.Find(item => item is WebView2);
        }

        [Fact]
        public void SettingsDialogShowsTheServersPage() {
            using (PilotServer pilot = Ui.Pilot()) using (Ui ui = new Ui(pilot.Address)) {
                WebView2 view = OpenSettings(ui);
                Assert.Equal(new Uri(pilot.Address + "/play/?settings=1"), ui.Do(() => view.Source));
            }
        }

        [Fact]
        public void NavigationToAnotherOriginIsRefused() {
            using (PilotServer pilot = Ui.Pilot()) using (Ui ui = new Ui(pilot.Address)) {
                WebView2 view = OpenSettings(ui);
                // The same server and port under the name localhost is still another origin, so
                // Source must stay on the first address.
                Uri elsewhere = new Uri(pilot.Address.Replace("127.0.0.1", "localhost") + "/play/?settings=1");
                Assert.Equal(new Uri(pilot.Address + "/play/?settings=1"), ui.Do(() => { view.Source = elsewhere; return view.Source; }));
            }
        }
    }
}
