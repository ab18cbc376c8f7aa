using System;
using System.Windows.Forms;

namespace TelviRel.Windows {
    internal static class Program {
        [STAThread]
        private static void Main() {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            AppWindow window;
            // A malformed server-url.txt makes the constructor throw, so its message is shown
            // instead of a crash.
            try { window = new AppWindow(); }
            catch (FormatException error) { MessageBox.Show(error.Message, "telvirel"); return; }
            Application.Run(window);
        }
    }
}
