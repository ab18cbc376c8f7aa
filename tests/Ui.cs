using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using TelviRel.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelviRel.Windows.Tests {
    /// <summary>
    /// Opens the program's window on a UI thread with its own message loop, as Main runs it, since
    /// the code awaits on the UI thread; the test thread reads and clicks through Invoke. All windows
    /// share that one thread: Mono's WinForms posts every await's continuation to the first thread
    /// that ran its synchronization context.
    /// </summary>
    internal sealed class Ui : IDisposable {
        internal const string Email = "player@example.com", Password = "secret-1", Game = "Astro Bot";
        internal static string ServerFile { get { return Path.Combine(Application.StartupPath, "server-url.txt"); } }
        private static readonly Control loop = StartLoop();
        internal AppWindow Window { get; private set; }

        [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr display);

        /// <summary>
        /// Mono's WinForms opens the X display once a process and, when that one try fails (seen
        /// here once in many runs), never again; so the display is tried until it answers, and a
        /// loop that could not start fails the test instead of leaving it waiting.
        /// </summary>
        private static Control StartLoop() {
            if (Environment.OSVersion.Platform == PlatformID.Unix) {
                IntPtr display = IntPtr.Zero;
                for (int tries = 0; tries < 100 && (display = XOpenDisplay(IntPtr.Zero)) == IntPtr.Zero; tries++) Thread.Sleep(100);
                Assert.NotEqual(IntPtr.Zero, display); XCloseDisplay(display);
            }
            Control marshal = null; Exception failure = null; ManualResetEventSlim ready = new ManualResetEventSlim();
            Thread thread = new Thread(() => {
                try { marshal = new Control(); marshal.CreateControl(); } catch (Exception error) { failure = error; }
                ready.Set(); if (failure == null) Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA); thread.Start(); ready.Wait();
            if (failure != null) throw failure;
            return marshal;
        }

        /// <summary>The server stand-in on a free port, or on the given one.</summary>
        internal static PilotServer Pilot(int port = 0) {
            if (port == 0) { TcpListener free = new TcpListener(IPAddress.Loopback, 0); free.Start(); port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop(); }
            return new PilotServer(port, Email, Password, Game);
        }

        /// <summary>Points server-url.txt at the server (none: no file) and opens the window.</summary>
        internal Ui(string server = null) {
            if (server == null) File.Delete(ServerFile); else File.WriteAllText(ServerFile, server);
            ManualResetEventSlim shown = new ManualResetEventSlim();
            Window = Do(() => { AppWindow window = new AppWindow(); window.Shown += delegate { shown.Set(); }; window.Show(); return window; });
            Assert.True(shown.Wait(TimeSpan.FromSeconds(20)), "the window did not open");
        }

        internal T Do<T>(Func<T> action) { return (T)loop.Invoke(action); }

        /// <summary>The first control of any open form, dialogs included, by accessible name, else by text.</summary>
        internal Control Find(string name, bool hidden = false) { return Find(item => item.AccessibleName == name, hidden) ?? Find(item => item.Text == name, hidden); }
        internal Control Find(Func<Control, bool> match, bool hidden = false) {
            return Do(() => {
                Stack<Control> next = new Stack<Control>(Application.OpenForms.Cast<Form>());
                while (next.Count > 0) { Control item = next.Pop(); if (!hidden && !item.Visible) continue; if (match(item)) return item; foreach (Control child in item.Controls) next.Push(child); }
                return null;
            });
        }
        internal string Text(string name) { Control item = Find(name); return item == null ? null : Do(() => item.Text); }
        internal void Type(string name, string text) { Control box = Wait(() => Find(name)); Do(() => box.Text = text); }
        /// <summary>
        /// Posted, not sent, because a click may open a modal dialog. PerformClick skips a hidden
        /// button (the dashboard's stop button under the game page), so that one's Click is raised.
        /// </summary>
        internal void Click(string text, bool hidden = false) {
            Button button = (Button)Wait(() => Find(text, hidden));
            MethodInfo raise = typeof(Button).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic);
            loop.BeginInvoke((Action)delegate { if (hidden) raise.Invoke(button, new object[] { EventArgs.Empty }); else button.PerformClick(); });
        }

        internal void SignIn(bool remember) {
            Type("Почта", Email); Type("Пароль", Password);
            CheckBox box = (CheckBox)Wait(() => Find("Запомнить вход")); Do(() => box.Checked = remember);
            Click("Войти"); Wait(() => Find("Игровое время"));
        }

        internal T Wait<T>(Func<T> probe, int seconds = 20) where T : class {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            for (;;) { T value = probe(); if (value != null) return value; Assert.True(DateTime.UtcNow < end, "timed out"); Thread.Sleep(50); }
        }
        internal void WaitFor(Func<bool> condition, int seconds = 20) { Wait(() => condition() ? "" : null, seconds); }

        /// <summary>Closes the topmost open form, a dialog first, until the window is gone.</summary>
        public void Dispose() {
            while (!Do(() => { if (!Window.IsDisposed) Application.OpenForms[Application.OpenForms.Count - 1].Close(); return Window.IsDisposed; })) Thread.Sleep(100);
            File.Delete(ServerFile);
        }
    }
}
