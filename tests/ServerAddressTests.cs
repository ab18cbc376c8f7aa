/*
 * Checks the server address dialog. Addresses that are not HTTPS, or that carry a path or a query,
 * are refused and never written. A loopback HTTP address is saved without its trailing slash and
 * shown as the sign-in status.
 */
using System.IO;
using Xunit;

namespace TelviRel.Windows.Tests {
    public class ServerAddressTests {
        [Fact]
        public void DialogSavesValidAddressAndKeepsWrongOnesOut() {
            // With the file removed first, File.Exists shows that no refused address was written.
            File.Delete(Ui.ServerFile);
            using (Ui ui = new Ui()) {
                ui.Click("Адрес сервера");
                foreach (string wrong in new[] { "http://example.com", "https://example.com/play", "https://example.com/?a=1" }) {
                    ui.Type("HTTPS-адрес сервера", wrong); ui.Click("Сохранить");
                    ui.Wait(() => ui.Find("Укажи HTTPS-адрес сервера или локальный адрес пилота."));
                    Assert.False(File.Exists(Ui.ServerFile));
                    ui.Type("Укажи HTTPS-адрес сервера или локальный адрес пилота.", "");
                }
                ui.Type("HTTPS-адрес сервера", "http://127.0.0.1:8123/"); ui.Click("Сохранить");
                ui.WaitFor(() => ui.Text("Статус входа") == "Сервер 127.0.0.1:8123");
                Assert.Equal("http://127.0.0.1:8123", File.ReadAllText(Ui.ServerFile).Trim());
            }
        }
    }
}
