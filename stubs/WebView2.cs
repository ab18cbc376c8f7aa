// A plain stand-in for the WebView2 control (Microsoft.Web.WebView2), which needs the Edge WebView2
// runtime: a Windows renderer that Mono on Linux can't have. Only the members that AppWindow calls
// are here. Setting Source raises NavigationStarting (a cancelled navigation goes nowhere), fetches
// the address over HTTP off the UI thread with the cookies that its CookieManager holds, shows the
// page's text and raises NavigationCompleted on the UI thread, a success only for a 2xx answer.
// Redirects are not followed. There is no script and no profile on disk, so the events that need a
// page's script (NewWindowRequested, WebMessageReceived, ContainsFullScreenElementChanged) are
// declared and never raised. src/telvirel.csproj compiles this file instead of the real package
// on every system but Windows.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core {
    public enum CoreWebView2CookieSameSiteKind { None, Lax, Strict }

    public sealed class CoreWebView2Environment {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) { return Task.FromResult(new CoreWebView2Environment()); }
    }

    public sealed class CoreWebView2Settings {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2Cookie {
        internal CoreWebView2Cookie(string name, string value, string domain, string path) { Name = name; Value = value; Domain = domain; Path = path; }
        public string Name { get; }
        public string Value { get; }
        public string Domain { get; }
        public string Path { get; }
        public bool IsHttpOnly { get; set; }
        public bool IsSecure { get; set; }
        public CoreWebView2CookieSameSiteKind SameSite { get; set; } = CoreWebView2CookieSameSiteKind.Lax;
    }

    public sealed class CoreWebView2CookieManager {
        private readonly List<CoreWebView2Cookie> held = new List<CoreWebView2Cookie>();
        public CoreWebView2Cookie CreateCookie(string name, string value, string domain, string path) { return new CoreWebView2Cookie(name, value, domain, path); }
        /// <summary>A cookie with the same name, domain and path replaces the held one.</summary>
        public void AddOrUpdateCookie(CoreWebView2Cookie cookie) {
            lock (held) { held.RemoveAll(item => item.Name == cookie.Name && item.Domain == cookie.Domain && item.Path == cookie.Path); held.Add(cookie); }
        }
        public void DeleteAllCookies() { lock (held) held.Clear(); }
        /// <summary>The container decides which cookies an address gets, by domain, path and Secure.</summary>
        internal CookieContainer Container() {
            CookieContainer container = new CookieContainer();
            lock (held) foreach (CoreWebView2Cookie item in held) container.Add(new Cookie(item.Name, item.Value, item.Path, item.Domain) { HttpOnly = item.IsHttpOnly, Secure = item.IsSecure });
            return container;
        }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled { get; set; } }
    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Cancel { get; set; }
    }
    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs {
        internal CoreWebView2NavigationCompletedEventArgs(bool success) { IsSuccess = success; }
        public bool IsSuccess { get; }
    }
    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
        private CoreWebView2WebMessageReceivedEventArgs() { }
        public string Source { get; private set; }
        public string TryGetWebMessageAsString() { return null; }
    }

    public sealed class CoreWebView2 {
        internal CoreWebView2() { }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2CookieManager CookieManager { get; } = new CoreWebView2CookieManager();
        public bool ContainsFullScreenElement { get { return false; } }
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested { add { } remove { } }
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived { add { } remove { } }
        public event EventHandler<object> ContainsFullScreenElementChanged { add { } remove { } }
        internal bool Starting(string uri) {
            CoreWebView2NavigationStartingEventArgs args = new CoreWebView2NavigationStartingEventArgs(uri);
            if (NavigationStarting != null) NavigationStarting(this, args);
            return !args.Cancel;
        }
        internal void Completed(bool success) { if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs(success)); }
    }
}

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        private readonly TextBox page = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, ForeColor = Color.FromArgb(245, 244, 255) };
        private Uri source;
        private int navigation;

        public WebView2() { Controls.Add(page); }
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get { return page.BackColor; } set { page.BackColor = value; BackColor = value; } }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2();
            return Task.FromResult(0);
        }

        /// <summary>Setting it navigates; it changes only when NavigationStarting lets the navigation go.</summary>
        public Uri Source {
            get { return source; }
            set { EnsureCoreWebView2Async(null); if (CoreWebView2.Starting(value.AbsoluteUri)) Navigate(value); }
        }

        private async void Navigate(Uri address) {
            source = address; int current = ++navigation;
            CookieContainer cookies = CoreWebView2.CookieManager.Container();
            KeyValuePair<bool, string> answer = await Task.Run(() => Fetch(address, cookies));
            // A later navigation or a disposed control makes this answer stale.
            if (IsDisposed || current != navigation) return;
            page.Text = answer.Value;
            CoreWebView2.Completed(answer.Key);
        }

        private static KeyValuePair<bool, string> Fetch(Uri address, CookieContainer cookies) {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(address);
            request.CookieContainer = cookies; request.AllowAutoRedirect = false; request.Timeout = 10000;
            if (address.IsLoopback) request.Proxy = null;
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException error) {
                response = error.Response as HttpWebResponse;
                if (response == null) return new KeyValuePair<bool, string>(false, error.Message);
            }
            using (response) using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
                int status = (int)response.StatusCode;
                return new KeyValuePair<bool, string>(status >= 200 && status < 300, PageText(reader.ReadToEnd()));
            }
        }

        /// <summary>The page's text: title, scripts, styles and tags dropped, block ends as line breaks.</summary>
        private static string PageText(string html) {
            string text = Regex.Replace(html, "<(script|style|title)\\b.*?</\\1\\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            text = Regex.Replace(text, "<br\\s*/?>|</(p|div|h\\d|li|form|label)>", "\r\n", RegexOptions.IgnoreCase);
            return WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", "")).Trim();
        }
    }
}
