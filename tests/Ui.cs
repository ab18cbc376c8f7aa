using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using TelviRel.Windows;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelviRel.Windows.Tests {
    /// <summary>
    /// Runs the program's window on a thread of its own with its own message loop, as Main does,
    /// since the code awaits on the UI thread. The test thread reads and clicks through Invoke.
    /// </summary>
    internal sealed class Ui : IDisposable {
        internal static string ServerFile { get { return Path.Combine(Application.StartupPath, "server-url.txt"); } }
        private readonly Thread thread;
        internal AppWindow Window { get; private set; }

        internal Ui() {
            ManualResetEventSlim shown = new ManualResetEventSlim();
            thread = new Thread(() => { Window = new AppWindow(); Window.Shown += delegate { shown.Set(); }; Application.Run(Window); });
            thread.SetApartmentState(ApartmentState.STA); thread.IsBackground = true; thread.Start();
            Assert.True(shown.Wait(TimeSpan.FromSeconds(20)), "the window did not open");
        }

        internal T Do<T>(Func<T> action) { return (T)Window.Invoke(action); }

        /// <summary>Every visible control of every open form, dialogs included.</summary>
        internal List<Control> Controls() {
            return Do(() => {
                List<Control> all = new List<Control>(); Stack<Control> next = new Stack<Control>(Application.OpenForms.Cast<Form>());
                while (next.Count > 0) { Control item = next.Pop(); if (!item.Visible) continue; all.Add(item); foreach (Control child in item.Controls) next.Push(child); }
                return all;
            });
        }
        internal Control Find(string text) { return Controls().FirstOrDefault(item => item.Text == text || item.AccessibleName == text); }
        internal void Type(string name, string text) { Control box = Wait(() => Find(name)); Do(() => box.Text = text); }
        /// <summary>Posted, not sent, because a click may open a modal dialog.</summary>
        internal void Click(string text) { Button button = (Button)Wait(() => Find(text)); Window.BeginInvoke((Action)button.PerformClick); }
        internal string Text(string name) { Control item = Find(name); return item == null ? null : Do(() => item.Text); }

        internal T Wait<T>(Func<T> probe, int seconds = 20) where T : class {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            for (;;) { T value = probe(); if (value != null) return value; Assert.True(DateTime.UtcNow < end, "timed out"); Thread.Sleep(50); }
        }
        internal void WaitFor(Func<bool> condition, int seconds = 20) { Wait(() => condition() ? "" : null, seconds); }

        public void Dispose() {
            if (thread.IsAlive) Window.BeginInvoke((Action)Window.Close);
            thread.Join(TimeSpan.FromSeconds(20));
            File.Delete(ServerFile);
        }
    }
}
