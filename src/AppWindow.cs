/*
 * Runs a Windows Forms launcher that signs a player in to a configured server, shows their time
 * balance and game list, and starts and ends remote play sessions. Password sign-in, browser
 * hand-off and a restored encrypted cookie all end in CompleteLogin, which adopts that flow's
 * cookie container and builds the dashboard. On the dashboard a timer repeatedly calls
 * RefreshPlayer, which sends a heartbeat for the window's own session or reloads the game list.
 * RenderSession then shows the session either in a WebView2 page or in an attached
 * GamePresentation. The async handlers all run on the UI thread and share the flags loading,
 * stopping, starting, closing and signingIn. After each await they check sessionId and those flags
 * again, because another handler may have changed them meanwhile.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Drawing2D = System.Drawing.Drawing2D;

namespace TelviRel.Windows {
    internal sealed class AppWindow : Form {
        /// <summary>
        /// Used as the folder name under local application data, as the visible wordmark text and
        /// as the message box caption.
        /// </summary>
        private const string DataFolder = "telvirel";
        /// <summary>
        /// Name of the server cookie whose value SaveLogin stores and RestoreLogin rebuilds.
        /// </summary>
        private const string SessionCookie = "telvirel_pilot_session";
        private static string ServerConfiguration {
            // Resolved beside the executable, so every user of this installation shares the same
            // server choice.
            get { return Path.Combine(Application.StartupPath, "server-url.txt"); }
        }

        // Exe-local override; a missing file selects production.
        private static string ServerAddress() {
            // Any content that ParseServerAddress rejects throws FormatException. Because the
            // server field initializer calls this method, that exception surfaces while the window
            // is being constructed.
            if (!File.Exists(ServerConfiguration)) return "https://telvirel.example";
            return ParseServerAddress(File.ReadAllText(ServerConfiguration));
        }

        /// <summary>
        /// Normalizes an address to scheme, host and port with no trailing slash. Callers append
        /// routes such as "/api/pilot" to it, and compare it with page origins. For example, an
        /// https value with a trailing slash and port 8443 keeps the port and loses the slash,
        /// while an explicit port 443 is dropped as the default.
        /// </summary>
        private static string ParseServerAddress(string value) {
            Uri url;
            // Accepts only absolute https, or plain http when the host is loopback. User info, any
            // path other than the root, a query or a fragment is rejected, so route concatenation
            // cannot produce a doubled or foreign path.
            if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out url) ||
                (url.Scheme != Uri.UriSchemeHttps && (url.Scheme != Uri.UriSchemeHttp || !url.IsLoopback)) ||
                url.UserInfo.Length > 0 || url.AbsolutePath != "/" || url.Query.Length > 0 || url.Fragment.Length > 0)
                throw new FormatException("Укажи HTTPS-адрес сервера или локальный адрес пилота.");
            // GetLeftPart(Authority) omits the root slash. This keeps the value equal to the
            // origins compared in the WebView2 navigation guard.
            return url.GetLeftPart(UriPartial.Authority);
        }

        /// <summary>
        /// Shared dark palette reused by the screens, dialogs and WebView2 background colors.
        /// </summary>
        private readonly Color BG = Color.FromArgb(10, 12, 25);
        private readonly Color PANEL = Color.FromArgb(20, 23, 40);
        private readonly Color TEXT = Color.FromArgb(245, 244, 255);
        private readonly Color MUTED = Color.FromArgb(166, 170, 193);
        /// <summary>
        /// Default cookie jar for Api calls. Sign-in replaces it with a fresh container instead of
        /// clearing it, and logout replaces it with an empty one.
        /// </summary>
        private CookieContainer cookies = new CookieContainer();
        private Panel body;
        private Panel header;
        private string playerEmail = "";
        /// <summary>
        /// Read once per window construction. EditServerAddress is the only code shown that changes
        /// it afterwards.
        /// </summary>
        private string server = ServerAddress();
        /// <summary>
        /// Balance in seconds as last reported by the server. A value of zero or less disables the
        /// play button.
        /// </summary>
        private int walletSeconds;
        private Label walletLabel;
        /// <summary>
        /// Drives dashboard polling. Its Enabled state also tells the async handlers whether the
        /// dashboard is still live, because EndBeforeExit stops it.
        /// </summary>
        private readonly System.Windows.Forms.Timer refresh = new System.Windows.Forms.Timer { Interval = 3200 };
        private ComboBox games;
        private Label gameStatus;
        private Label gameName;
        private Button play;
        private Button stop;
        private Button createAccountButton;
        private Button showPasswordButton;
        private Button loginSettingsButton;
        private Button serverButton;
        private Panel dashboard;
        private WebView2 networkPresentation;
        /// <summary>
        /// The saved border, state and bounds below are valid only while playbackFullscreen is
        /// true, and are restored when it turns false.
        /// </summary>
        private bool playbackFullscreen;
        private FormBorderStyle savedWindowBorder;
        private FormWindowState savedWindowState;
        private Rectangle savedWindowBounds;
        /// <summary>
        /// Non-null while this window owns a server session. Handlers copy it before an await and
        /// compare it afterwards to detect that the session ended or was replaced.
        /// </summary>
        private string sessionId;
        /// <summary>
        /// Set when the server reports an active session whose id is not this window's. Play and
        /// the game picker stay disabled until the next dashboard build or reload clears it.
        /// </summary>
        private bool sessionElsewhere;
        /// <summary>
        /// starting defers a user close until StartSession finishes, and closeAfterStart records
        /// that such a close was requested.
        /// </summary>
        private bool starting;
        private bool closeAfterStart;
        /// <summary>
        /// loading blocks overlapping refreshes and starts, stopping blocks overlapping ends, and
        /// closing makes late continuations skip UI work.
        /// </summary>
        private bool loading;
        private bool stopping;
        private bool closing;
        /// <summary>
        /// Copied from the server's relayReady flag on each game reload, and used to choose the
        /// presentation mode when a session starts.
        /// </summary>
        private bool relayAvailable;
        private GamePresentation presentation;
        /// <summary>
        /// Becomes true once the server has been told that the native surface is showing, so the
        /// /present call is made once per presentation.
        /// </summary>
        private bool presentationAcknowledged;
        private Button signInButton;
        private Button browserButton;
        private Button cancelSignIn;
        private TextBox emailBox;
        private TextBox passwordBox;
        private CheckBox rememberLogin;
        private Label signInStatus;
        /// <summary>
        /// Cancellation source for the browser hand-off in progress, or null when none is running,
        /// so FormClosing and the cancel button can stop it.
        /// </summary>
        private CancellationTokenSource browserSignIn;
        private bool signingIn;

        // The first screen intentionally mirrors the web sign-in's two-field flow,
        // then offers account creation underneath.
        private void ShowLogin() {
            // Clear disposes the previous screen, including any dashboard. The header is hidden
            // because the login card draws its own branding.
            Clear();
            header.Visible = false;
            // AutoScroll lets the fixed-height shell scroll when the window is shorter than the
            // card.
            Panel viewport = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = BG };
            viewport.Paint += (sender, args) => {
                // LinearGradientBrush rejects an empty rectangle, so painting is skipped while the
                // panel has no area.
                if (viewport.Width < 1 || viewport.Height < 1) return;
                using (Drawing2D.LinearGradientBrush brush = new Drawing2D.LinearGradientBrush(viewport.ClientRectangle, Color.FromArgb(28, 24, 48), Color.FromArgb(9, 11, 23), 52)) {
                    args.Graphics.FillRectangle(brush, viewport.ClientRectangle);
                }
            };
            Panel shell = new Panel { BackColor = Color.FromArgb(18, 20, 35) };
            LoginArtwork artwork = new LoginArtwork(Icon);
            Panel form = new Panel { Size = new Size(402, 482), BackColor = shell.BackColor };
            // PictureBox does not dispose its Image, so the bitmap is disposed together with the
            // control when Clear tears down the screen.
            Bitmap emblem = Icon.ToBitmap();
            PictureBox mark = new PictureBox { Location = new Point(27, 16), Size = new Size(31, 31), Image = emblem, SizeMode = PictureBoxSizeMode.Zoom };
            mark.Disposed += (sender, args) => emblem.Dispose();
            Label wordmark = NewLabel(DataFolder, 15, true, TEXT, 64, 20, 186, 30);
            form.Controls.AddRange(new Control[] { mark, wordmark });
            form.Controls.Add(NewLabel("Вход в аккаунт", 25, true, TEXT, 26, 56, 350, 52));
            form.Controls.Add(NewLabel("Используй ту же почту и пароль, что и на сайте.", 10, false, MUTED, 27, 108, 352, 35));
            form.Controls.Add(NewLabel("Почта", 10, true, TEXT, 27, 149, 347, 24));
            // LoginField assigns emailBox and passwordBox through out parameters, with input
            // limits of 254 and 128 characters.
            form.Controls.Add(LoginField("Почта", 176, 254, false, out emailBox));
            form.Controls.Add(NewLabel("Пароль", 10, true, TEXT, 27, 224, 347, 24));
            form.Controls.Add(LoginField("Пароль", 251, 128, true, out passwordBox));
            rememberLogin = new CheckBox { Text = "Запомнить вход", Location = new Point(28, 293), Size = new Size(344, 28), ForeColor = MUTED, Checked = true };
            signInButton = Btn("Войти", 27, 326, 348, 43, SignInWithPassword);
            // The browser and create-account buttons share one row. The cancel button below
            // occupies the same row and is swapped in only while OpenBrowserSignIn is waiting.
            browserButton = Btn("Войти через сайт", 27, 379, 166, 35, BeginBrowserSignIn, true);
            createAccountButton = Btn("Создать аккаунт", 202, 379, 173, 35, delegate { OpenBrowserSignIn(true); }, true);
            cancelSignIn = Btn("Отмена", 27, 379, 348, 35, delegate { CancelBrowserSignIn(); }, true);
            cancelSignIn.Visible = false;
            signInStatus = NewLabel("", 9.5F, false, MUTED, 27, 423, 348, 54);
            signInStatus.AccessibleName = "Статус входа";
            form.Controls.AddRange(new Control[] { rememberLogin, signInButton, browserButton, createAccountButton, signInStatus, cancelSignIn });
            Panel tools = new Panel { Size = new Size(348, 34), BackColor = shell.BackColor };
            loginSettingsButton = Btn("Настройки игры", 0, 0, 166, 34, delegate { ShowPlayerSettings(); }, true);
            serverButton = Btn("Адрес сервера", 175, 0, 173, 34, EditServerAddress, true);
            tools.Controls.AddRange(new Control[] { loginSettingsButton, serverButton });
            shell.Controls.AddRange(new Control[] { artwork, form, tools });
            viewport.Controls.Add(shell);
            body.Controls.Add(viewport);
            // Recomputes the layout. Widths of 860 or more show the artwork beside the form. For a
            // 1400x900 viewport the shell is 1180x650 at (110,125), the form sits at x 778 and y
            // 59, and the tools row starts at y 541. For a 700x600 viewport the shell is 402x548
            // at (149,26) with the form at x 0.
            Action arrange = delegate {
                int width = viewport.ClientSize.Width, height = viewport.ClientSize.Height;
                bool wide = width >= 860;
                int shellWidth = wide ? Math.Min(1180, width - 60) : 402;
                // Shell height is clamped to between 536 and 650 pixels so the form plus the tools
                // row always fit inside it.
                int shellHeight = Math.Max(536, Math.Min(650, height - 52));
                shell.SetBounds(Math.Max(0, (width - shellWidth) / 2), Math.Max(0, (height - shellHeight) / 2), shellWidth, shellHeight);
                artwork.Visible = wide; mark.Visible = !wide; wordmark.Visible = !wide;
                int formX = shellWidth - form.Width;
                if (wide) artwork.SetBounds(1, 1, formX - 1, shellHeight - 2);
                // The 532 offset centers the 482-pixel form together with the roughly 50 pixels of
                // tools below it.
                form.Location = new Point(formX, Math.Max(0, (shellHeight - 532) / 2));
                tools.Location = new Point(formX + 27, form.Bottom);
            };
            viewport.Resize += (sender, args) => arrange();
            // Runs once immediately, because Resize fires only on later size changes.
            arrange();
            // Enter submits the password sign-in from either field, and focus starts in the email
            // box.
            AcceptButton = signInButton;
            ActiveControl = emailBox;
        }

        /// <summary>
        /// Wide-layout artwork that draws an embedded photo filling the panel, a darkening
        /// gradient, the icon, the wordmark and a headline. It owns the photo and icon bitmaps.
        /// </summary>
        private sealed class LoginArtwork : Panel {
            private readonly Image photo, mark;
            internal LoginArtwork(Icon icon) {
                DoubleBuffered = true; ResizeRedraw = true; BackColor = Color.FromArgb(27, 22, 53);
                mark = icon.ToBitmap();
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("telvirel.login.jpg")) {
                    // A missing resource leaves photo null, and only the shading and text are
                    // drawn. The image is copied into a new Bitmap because an image from
                    // Image.FromStream needs its stream to stay open.
                    if (stream != null) using (Image source = Image.FromStream(stream)) photo = new Bitmap(source);
                }
            }
            protected override void OnPaint(PaintEventArgs args) {
                Rectangle bounds = ClientRectangle;
                if (bounds.Width < 1 || bounds.Height < 1) return;
                Graphics g = args.Graphics; g.InterpolationMode = Drawing2D.InterpolationMode.HighQualityBicubic;
                if (photo != null) {
                    // Cover scaling takes the larger of the two ratios and centers the result,
                    // cropping the overflow. A 1200x800 photo in a 778x648 panel scales by 0.81 to
                    // 972x648 and is drawn from x -97.
                    float scale = Math.Max(bounds.Width / (float)photo.Width, bounds.Height / (float)photo.Height);
                    float width = photo.Width * scale, height = photo.Height * scale;
                    g.DrawImage(photo, new RectangleF((bounds.Width - width) / 2, (bounds.Height - height) / 2, width, height));
                }
                using (Drawing2D.LinearGradientBrush shade = new Drawing2D.LinearGradientBrush(bounds, Color.FromArgb(112, 13, 10, 29), Color.FromArgb(242, 13, 10, 29), Drawing2D.LinearGradientMode.Vertical)) {
                    // The shade stays at the lighter alpha 112 over the top 38 percent, reaches 31
                    // percent of the change by two thirds of the height, and hits alpha 242 at the
                    // bottom, where the headline sits.
                    shade.Blend = new Drawing2D.Blend { Positions = new[] { 0F, .38F, .66F, 1F }, Factors = new[] { 0F, 0F, .31F, 1F } };
                    g.FillRectangle(shade, bounds);
                }
                g.DrawImage(mark, new Rectangle(31, 25, 49, 49));
                using (Font wordmark = new Font("Segoe UI", 21, FontStyle.Bold)) TextRenderer.DrawText(g, DataFolder, wordmark, new Rectangle(86, 27, bounds.Width - 95, 48), Color.White, TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                // Panels 500 pixels wide or narrower get a two-line headline in a smaller font, so
                // it fits the 89-pixel text box.
                string headline = bounds.Width > 500 ? "Игры PS5 на твоём ПК" : "Игры PS5\nна твоём ПК";
                using (Font copy = new Font("Segoe UI", bounds.Width > 500 ? 28 : 23, FontStyle.Bold)) TextRenderer.DrawText(g, headline, copy, new Rectangle(32, bounds.Height - 112, bounds.Width - 60, 89), Color.White, TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            }
            /// <summary>
            /// Disposes only the two images it created, then lets the base panel clean up.
            /// </summary>
            protected override void Dispose(bool disposing) { if (disposing) { if (photo != null) photo.Dispose(); mark.Dispose(); } base.Dispose(disposing); }
        }

        /// <summary>
        /// Builds a framed borderless text box. The secret variant is narrower to leave room for a
        /// show/hide toggle, which is stored in showPasswordButton so SetSignInBusy can disable it.
        /// </summary>
        private Panel LoginField(string name, int y, int limit, bool secret, out TextBox input) {
            Panel frame = new Panel { Location = new Point(27, y), Size = new Size(348, 39), BackColor = Color.FromArgb(28, 31, 50) };
            TextBox field = new TextBox { Location = new Point(11, 9), Width = secret ? 246 : 326, MaxLength = limit, AccessibleName = name, BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 12), BackColor = frame.BackColor, ForeColor = TEXT, UseSystemPasswordChar = secret };
            // The border color depends on ContainsFocus at paint time. The focus handlers below
            // invalidate the frame so it repaints when focus enters or leaves.
            frame.Paint += (sender, args) => { using (Pen border = new Pen(frame.ContainsFocus ? Color.FromArgb(173, 129, 254) : Color.FromArgb(62, 64, 91))) args.Graphics.DrawRectangle(border, 0, 0, frame.Width - 1, frame.Height - 1); };
            field.GotFocus += delegate { frame.Invalidate(); };
            field.LostFocus += delegate { frame.Invalidate(); };
            frame.Controls.Add(field);
            if (secret) {
                showPasswordButton = Btn("Показать", 260, 5, 83, 29, delegate {
                    // Flipping UseSystemPasswordChar reveals or masks the text. The button caption
                    // follows the new state, and focus returns to the field so typing continues.
                    field.UseSystemPasswordChar = !field.UseSystemPasswordChar;
                    showPasswordButton.Text = field.UseSystemPasswordChar ? "Показать" : "Скрыть";
                    field.Focus();
                }, true);
                showPasswordButton.Font = new Font("Segoe UI", 9);
                showPasswordButton.AccessibleName = "Показать или скрыть пароль";
                frame.Controls.Add(showPasswordButton);
            }
            input = field;
            return frame;
        }

        // Edit only the launcher-owned file beside the executable.
        private void EditServerAddress(object sender, EventArgs args) {
            // Ignored while any sign-in is running, because a server change would change the
            // cookie origin and the login file mid-flight.
            if (signingIn) return;
            using (Form dialog = new Form {
                Text = "Адрес сервера telvirel", ClientSize = new Size(454, 216), StartPosition = FormStartPosition.CenterParent,
                BackColor = PANEL, ForeColor = TEXT, FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, Font = Font
            }) {
                dialog.Controls.Add(NewLabel("Куда подключаться", 16, true, TEXT, 23, 18, 408, 35));
                dialog.Controls.Add(NewLabel("Укажи HTTPS-адрес, при необходимости с портом.", 10, false, MUTED, 24, 55, 408, 26));
                TextBox input = new TextBox {
                    Location = new Point(24, 86), Width = 406, Text = server,
                    BackColor = Color.FromArgb(28, 31, 50), ForeColor = TEXT, Font = new Font("Segoe UI", 11),
                    AccessibleName = "HTTPS-адрес сервера"
                };
                Label status = NewLabel("", 9.5F, false, Color.FromArgb(255, 164, 181), 24, 119, 408, 42);
                Button save = Btn("Сохранить", 24, 168, 138, 36, delegate {
                    try {
                        // ParseServerAddress throws FormatException for bad input. Its message is
                        // shown under the box and the dialog stays open.
                        string normalized = ParseServerAddress(input.Text);
                        // The file is rewritten only when the normalized address actually differs.
                        // Either way the dialog closes with OK.
                        if (!string.Equals(normalized, server, StringComparison.OrdinalIgnoreCase)) {
                            WriteServerAddress(normalized);
                            server = normalized;
                        }
                        dialog.DialogResult = DialogResult.OK;
                    } catch (FormatException exception) {
                        status.Text = exception.Message; input.Focus();
                    } catch (IOException) {
                        status.Text = "Не удалось сохранить адрес. Проверь доступ к папке приложения.";
                    } catch (UnauthorizedAccessException) {
                        status.Text = "Папка приложения закрыта для записи.";
                    }
                }, false);
                Button cancel = Btn("Отмена", 171, 168, 112, 36, delegate { dialog.DialogResult = DialogResult.Cancel; }, true);
                dialog.Controls.AddRange(new Control[] { input, status, save, cancel });
                dialog.AcceptButton = save; dialog.CancelButton = cancel;
                dialog.Shown += delegate { input.SelectAll(); };
                if (dialog.ShowDialog(this) == DialogResult.OK) {
                    // The login screen is rebuilt and RestoreLogin runs again, because the
                    // saved-login file is keyed by the server address and the new server may have
                    // its own.
                    ShowLogin();
                    signInStatus.Text = "Сервер " + new Uri(server).Authority;
                    RestoreLogin();
                }
            }
        }

        private static void WriteServerAddress(string address) {
            // Replace atomically so a failed disk operation never strands the next launch.
            string temporary = ServerConfiguration + ".new";
            try {
                // The full address is written to a temporary file first. File.Replace needs an
                // existing target and File.Move fails on one, hence the two branches.
                File.WriteAllText(temporary, address + Environment.NewLine);
                if (File.Exists(ServerConfiguration)) File.Replace(temporary, ServerConfiguration, null);
                else File.Move(temporary, ServerConfiguration);
            } finally {
                // Removes the temporary file when Replace or Move threw and left it behind.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        /// <summary>
        /// Prepares a WebView2 with a persistent profile under local application data. The
        /// cancelled callback is checked after each await, because the owning view or dialog may be
        /// gone by then; in that case null is returned. Developer tools, default context menus and
        /// web messages are switched off, and popup windows are swallowed.
        /// </summary>
        private async Task<CoreWebView2> InitializePlayerWebView(WebView2 view, Func<bool> cancelled) {
            // The fixed profile keeps the web view state isolated per user.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), DataFolder, "WebView2");
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, folder);
            if (cancelled()) return null;
            await view.EnsureCoreWebView2Async(environment);
            if (cancelled()) return null;
            CoreWebView2 core = view.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsWebMessageEnabled = false;
            core.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs args) { args.Handled = true; };
            // Navigation stays on the launcher-selected production or local pilot server.
            core.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs args) {
                Uri destination;
                // Cancels any navigation whose scheme-host-port differs from server, compared
                // without regard to case. Because both sides come from GetLeftPart(Authority), the
                // play and settings URLs built from server pass the check.
                args.Cancel = !Uri.TryCreate(args.Uri, UriKind.Absolute, out destination) || !string.Equals(destination.GetLeftPart(UriPartial.Authority), server, StringComparison.OrdinalIgnoreCase);
            };
            return core;
        }

        private async Task PresentNetworkGame(string id) {
            // Only one network view exists at a time. The field is set before the first await, so
            // repeated RenderSession calls during fast polling return here instead of stacking
            // views.
            if (networkPresentation != null) return;
            WebView2 view = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BG };
            networkPresentation = view;
            body.Controls.Add(view);
            view.BringToFront();
            SetPlaybackVisible(true);
            try {
                // Initialization counts as cancelled when this view has been replaced or closed,
                // or the window is closing, or a stop is in progress.
                CoreWebView2 core = await InitializePlayerWebView(view, delegate { return networkPresentation != view || closing || stopping; });
                if (core == null) return;
                // Mirror the page's fullscreen state into the window.
                core.ContainsFullScreenElementChanged += delegate { if (networkPresentation == view && !closing) SetPlayerFullscreen(core.ContainsFullScreenElement); };
                Uri address = new Uri(server);
                // The launcher's session cookies are copied into the view's profile as HttpOnly,
                // SameSite Strict cookies, marked Secure only for https servers, so the play page
                // is authenticated for this origin.
                foreach (Cookie item in cookies.GetCookies(address)) {
                    CoreWebView2Cookie cookie = core.CookieManager.CreateCookie(item.Name, item.Value, address.Host, item.Path);
                    cookie.IsHttpOnly = true;
                    cookie.IsSecure = address.Scheme == Uri.UriSchemeHttps;
                    cookie.SameSite = CoreWebView2CookieSameSiteKind.Strict;
                    core.CookieManager.AddOrUpdateCookie(cookie);
                }
                // The session id is escaped before being placed in the query string.
                view.Source = new Uri(server + "/play/?session=" + Uri.EscapeDataString(id));
                return;
            } catch (Exception) {
                // A failure after the view was superseded, or during close or stop, is dropped
                // silently. Otherwise the view is torn down before the server call below.
                if (networkPresentation != view || closing || stopping) return;
                ClosePresentation();
            }
            // Release the paid session before showing this error.
            try { await Call("/api/pilot/sessions/" + id + "/end", "POST", new {}); }
            finally { if (sessionId == id) sessionId = null; }
            throw new InvalidOperationException("Не удалось открыть игровой экран telvirel. Проверь установку Microsoft Edge WebView2.");
        }

        // Open the site's account and game settings in a dialog restricted to the selected server.
        private void ShowPlayerSettings() {
            // The dialog is sized to fit the current screen's working area, capped at 800x720
            // client pixels.
            Rectangle area = Screen.FromControl(this).WorkingArea;
            // An empty playerEmail means no one is signed in. The footer with the cabinet link and
            // the logout button is then omitted.
            bool account = playerEmail.Length > 0;
            Form form = new Form {
                Text = "Настройки игры · telvirel",
                ClientSize = new Size(Math.Min(800, area.Width - 30), Math.Min(720, area.Height - 65)),
                MinimumSize = new Size(460, 420), BackColor = BG, ForeColor = TEXT,
                StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.Sizable,
                MinimizeBox = false, Font = Font, Icon = Icon, ShowInTaskbar = false
            };
            try {
            // The view stays hidden behind a full-size status label until a navigation succeeds,
            // so a blank or failed page is never shown.
            WebView2 view = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BG, Visible = false };
            Label status = NewLabel("Загружаем настройки игры…", 11, false, MUTED, 0, 0, 0, 0);
            status.Dock = DockStyle.Fill; status.TextAlign = ContentAlignment.MiddleCenter; status.Padding = new Padding(20);
            form.Controls.Add(view); form.Controls.Add(status);
            if (account) {
                FlowLayoutPanel footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 54, BackColor = PANEL, Padding = new Padding(9, 3, 0, 0) };
                footer.Controls.Add(Btn("Личный кабинет", 0, 0, 155, 39, delegate { OpenSite("/#/cabinet"); }, true));
                footer.Controls.Add(Btn("Выйти из аккаунта", 0, 0, 164, 39, delegate { form.DialogResult = DialogResult.OK; }, true));
                form.Controls.Add(footer);
            }
            Uri target = new Uri(server + "/play/?settings=1");
            // WebView2 setup waits until the dialog is shown. It is cancelled if the dialog or
            // view is disposed before initialization finishes.
            form.Shown += async delegate {
                try {
                    CoreWebView2 core = await InitializePlayerWebView(view, delegate { return form.IsDisposed || view.IsDisposed; });
                    if (core != null) {
                        // Web messages are re-enabled only for this settings view, because the
                        // page uses one to ask for the dialog to close.
                        core.Settings.IsWebMessageEnabled = true;
                        // The settings page signals this exact address when it is closed.
                        core.WebMessageReceived += delegate(object webSender, CoreWebView2WebMessageReceivedEventArgs message) {
                            // The message is accepted only when it comes from the exact settings
                            // URL. form.Close() here leaves the dialog result as Cancel, so it
                            // never logs out.
                            if (string.Equals(message.Source, target.AbsoluteUri, StringComparison.Ordinal) && message.TryGetWebMessageAsString() == "telvirel-settings-closed") form.Close();
                        };
                        core.NavigationCompleted += delegate(object webSender, CoreWebView2NavigationCompletedEventArgs navigation) {
                            if (form.IsDisposed) return;
                            // A failed load leaves the status label in place with an error, and
                            // the view stays hidden.
                            if (!navigation.IsSuccess) { status.Text = "Не удалось загрузить настройки. Проверь адрес сервера и подключение."; return; }
                            status.Visible = false; view.Visible = true; view.Focus();
                        };
                        view.Source = target;
                    }
                } catch {
                    // Initialization failures dispose the view and replace the loading text with a
                    // WebView2 hint.
                    if (!form.IsDisposed) { view.Dispose(); status.Text = "Проверь Microsoft Edge WebView2, чтобы открыть параметры игры."; }
                }
            };
            // Only the footer's logout button sets OK, so any other way of closing the dialog
            // keeps the player signed in.
            if (form.ShowDialog(this) == DialogResult.OK && account) Logout(this, EventArgs.Empty);
            } finally { form.Dispose(); }
        }

        /// <summary>
        /// Toggles a borderless window covering the whole display, and returns without change if
        /// the requested state is already current.
        /// </summary>
        private void SetPlayerFullscreen(bool fullscreen) {
            if (playbackFullscreen == fullscreen) return;
            playbackFullscreen = fullscreen;
            if (fullscreen) {
                Rectangle display = Screen.FromControl(this).Bounds;
                // RestoreBounds is saved when the window is maximized, so leaving fullscreen
                // returns to sensible normal bounds before the saved state is re-applied.
                savedWindowState = WindowState; savedWindowBorder = FormBorderStyle; savedWindowBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                // The window is set to Normal first, because a maximized form ignores new Bounds.
                WindowState = FormWindowState.Normal; FormBorderStyle = FormBorderStyle.None; Bounds = display;
            } else { FormBorderStyle = savedWindowBorder; Bounds = savedWindowBounds; WindowState = savedWindowState; }
        }

        private void CloseNetworkPresentation() {
            // The field is cleared before disposal, so pending initialization and the fullscreen
            // handler see the view as superseded and stop.
            WebView2 view = networkPresentation; networkPresentation = null; if (view == null) return;
            SetPlayerFullscreen(false);
            // Remove the per-session viewer cookies before releasing the control.
            if (view.CoreWebView2 != null) view.CoreWebView2.CookieManager.DeleteAllCookies();
            view.Dispose();
        }

        /// <summary>
        /// Builds the header and body. ConfigurePilot wires the timer and close handling before the
        /// first screen appears, and the saved login is checked only after the window is shown, so
        /// the progress text is visible.
        /// </summary>
        public AppWindow() {
            Text = "telvirel для Windows"; Size = new Size(1100, 760); MinimumSize = new Size(620, 580);
            StartPosition = FormStartPosition.CenterScreen; WindowState = FormWindowState.Maximized;
            BackColor = BG; ForeColor = TEXT; Font = new Font("Segoe UI", 10); DoubleBuffered = true;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            header = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = Color.FromArgb(15, 17, 33) };
            Controls.Add(header);
            PictureBox mark = new PictureBox { Location = new Point(17, 10), Size = new Size(40, 40), Image = Icon.ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom };
            header.Controls.Add(mark);
            header.Controls.Add(NewLabel(DataFolder, 14, true, TEXT, 66, 17, 260, 28));
            body = new Panel { Dock = DockStyle.Fill, BackColor = BG };
            // Bringing body to the front makes it dock last, so it fills the area left below the
            // header.
            Controls.Add(body); body.BringToFront();
            ConfigurePilot();
            ShowLogin();
            Shown += (sender, args) => RestoreLogin();
        }

        /// <summary>
        /// Creates a fixed-size transparent label with its own Segoe UI font at the given size and
        /// weight.
        /// </summary>
        private Label NewLabel(string text, float size, bool bold, Color color, int x, int y, int w, int h) {
            return new Label { Text = text, Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular), ForeColor = color, BackColor = Color.Transparent, AutoSize = false, Location = new Point(x, y), Size = new Size(w, h) };
        }
        /// <summary>
        /// Secondary buttons get muted normal and hover colors. The click handler is attached
        /// directly.
        /// </summary>
        private RoundedButton Btn(string text, int x, int y, int w, int h, EventHandler click, bool secondary = false) {
            RoundedButton b = new RoundedButton { Text = text, Location = new Point(x, y), Size = new Size(w, h) };
            if (secondary) { b.NormalColor = Color.FromArgb(44, 42, 66); b.HoverColor = Color.FromArgb(69, 54, 103); }
            b.Click += click; return b;
        }

        /// <summary>
        /// Disposing a child removes it from body.Controls, so the loop ends once every control on
        /// the current screen is disposed. Scrolling and the default Enter button are reset for the
        /// next screen.
        /// </summary>
        private void Clear() { while (body.Controls.Count > 0) body.Controls[0].Dispose(); body.AutoScroll = false; AcceptButton = null; }
        /// <summary>
        /// A 3x3 table with 50 percent outer rows and columns and an absolute middle cell keeps the
        /// card at its fixed size and centered as the window resizes.
        /// </summary>
        private void CenterCard(Panel parent, Panel card) {
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 3 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, card.Width)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, card.Height)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            card.Margin = Padding.Empty; layout.Controls.Add(card, 1, 1); parent.Controls.Add(layout);
        }

        /// <summary>
        /// Performs one blocking JSON request, so callers run it on the thread pool. Redirects are
        /// disabled, timeouts are 4.5 seconds, a loopback server bypasses the proxy, and
        /// attemptCookies lets sign-in flows use a separate jar until they succeed. A successful
        /// reply must be a JSON object and is returned as a dictionary.
        /// </summary>
        private Dictionary<string, object> Api(string route, string method, object payload, CookieContainer attemptCookies = null) {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(server + route);
            request.Method = method; request.Timeout = 4500; request.ReadWriteTimeout = 4500; request.AllowAutoRedirect = false;
            request.Proxy = new Uri(server).IsLoopback ? null : request.Proxy;
            request.CookieContainer = attemptCookies ?? cookies;
            request.Accept = "application/json"; request.UserAgent = "telvirel/0.25";
            try {
                // A null payload sends no body, which is how the GET calls are made.
                if (payload != null) {
                    byte[] body = Encoding.UTF8.GetBytes(serializer.Serialize(payload));
                    request.ContentType = "application/json"; request.ContentLength = body.Length;
                    using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
                }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
                    // With redirects off, a 3xx reply reaches this point and becomes an ApiError
                    // rather than being followed.
                    if ((int)response.StatusCode >= 300) throw new ApiError(response.StatusCode, "Проверь адрес сервера telvirel.");
                    return serializer.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                }
            } catch (WebException error) {
                // An error reply with a body is turned into an ApiError. The message comes from a
                // JSON "error" field when present; unparseable bodies keep the generic message.
                HttpWebResponse response = error.Response as HttpWebResponse;
                if (response != null) using (response)
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
                    string raw = reader.ReadToEnd(); string message = "Ошибка связи с telvirel.";
                    try { Dictionary<string, object> data = serializer.Deserialize<Dictionary<string, object>>(raw); if (data != null && data.ContainsKey("error")) message = Value(data, "error"); } catch (ArgumentException) { }
                    throw new ApiError(response.StatusCode, message);
                }
                // No HTTP response at all, such as a timeout or refused connection, becomes a
                // plain exception with a connectivity message.
                throw new Exception("Сервер telvirel недоступен. Проверь подключение и повтори попытку.");
            }
        }
        /// <summary>
        /// Returns an empty string for a null dictionary or a missing key, and Convert.ToString
        /// turns a null value into an empty string too.
        /// </summary>
        private string Value(Dictionary<string, object> d, string key) { return d == null || !d.ContainsKey(key) ? "" : Convert.ToString(d[key]); }

        internal void ActivatePlayer() {
            // A minimized window is restored as maximized before being shown and activated, for
            // example after the browser sign-in took focus.
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Maximized;
            Show();
            Activate();
        }

        /// <summary>
        /// Opens the server page in the default browser through the shell. If that throws, the
        /// address is shown in a message box instead.
        /// </summary>
        private void OpenSite(string route) { try { Process.Start(server + route); } catch { MessageBox.Show("Откройте " + server + route, DataFolder); } }
        private async void Logout(object sender, EventArgs e) {
            // The old jar is kept so the logout request can still carry the session cookie after
            // local state has been reset.
            CookieContainer prior = cookies;
            // Any running session is ended synchronously and the saved token deleted before the
            // login screen appears.
            EndBeforeExit(); ForgetLogin();
            cookies = new CookieContainer(); playerEmail = ""; walletSeconds = 0;
            ShowLogin();
            // The server logout is fire-and-forget. Its failure is ignored because the local
            // sign-out has already happened.
            try { await Task.Run(() => Api("/api/auth/logout", "POST", new { }, prior)); } catch { }
        }

        private void ConfigurePilot() {
            refresh.Tick += delegate { RefreshPlayer(""); };
            FormClosing += delegate(object sender, FormClosingEventArgs args) {
                // A user close during StartSession is cancelled and remembered. StartSession's
                // finally calls Close again once the request settles, and any other close reason
                // proceeds at once.
                if (starting && args.CloseReason == CloseReason.UserClosing) { args.Cancel = true; closeAfterStart = true; return; }
                // closing is set first so pending continuations skip UI work. Then the browser
                // hand-off is cancelled and the session ended before the window goes away.
                closing = true; CancelBrowserSignIn(); EndBeforeExit();
            };
        }

        /// <summary>
        /// Builds the account card and starts polling. The combo box and the gameName label
        /// overlap, and UpdateButtons shows only one of them.
        /// </summary>
        private void ShowDashboard() {
            Clear();
            sessionElsewhere = false;
            dashboard = new Panel { Dock = DockStyle.Fill };
            Panel card = new Panel { Size = new Size(550, 344), BackColor = PANEL };
            Label account = NewLabel(playerEmail, 10, true, MUTED, 24, 25, 316, 28);
            account.AutoEllipsis = true;
            card.Controls.Add(account);
            card.Controls.Add(Btn("Настройки игры", 357, 17, 169, 38, delegate { ShowPlayerSettings(); }, true));
            card.Controls.Add(NewLabel("Игровое время", 10, true, MUTED, 24, 73, 290, 24));
            walletLabel = NewLabel("", 25, true, TEXT, 24, 97, 280, 51);
            card.Controls.Add(walletLabel);
            card.Controls.Add(Btn("Пополнить время", 352, 102, 174, 38, delegate { OpenSite("/#/cabinet?tab=wallet"); }, true));
            // Fills the balance label with the value already known from sign-in before the first
            // refresh returns.
            SetWallet(walletSeconds);
            gameName = NewLabel("", 13, true, TEXT, 24, 165, 501, 33);
            gameName.AutoEllipsis = true;
            games = new ComboBox { Location = new Point(24, 165), Size = new Size(501, 35), Font = new Font("Segoe UI", 11), AccessibleName = "Игра", DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.FromArgb(32, 30, 52), ForeColor = TEXT };
            games.SelectedIndexChanged += delegate { UpdateButtons(); };
            gameStatus = NewLabel("Проверяем доступность PS5…", 10, true, TEXT, 24, 210, 502, 49);
            gameStatus.BackColor = Color.FromArgb(35, 32, 55); gameStatus.Padding = new Padding(10, 0, 10, 0); gameStatus.TextAlign = ContentAlignment.MiddleLeft;
            play = Btn("Играть", 24, 277, 175, 45, delegate { StartSession(); });
            stop = Btn("Завершить", 213, 277, 175, 45, delegate { EndSession(); }, true);
            card.Controls.AddRange(new Control[] { games, gameName, gameStatus, play, stop });
            CenterCard(dashboard, card);
            body.Controls.Add(dashboard);
            AcceptButton = play;
            UpdateButtons();
            refresh.Start();
            // Refreshes immediately instead of waiting 3.2 seconds for the first tick.
            RefreshPlayer("");
        }

        private void SetWallet(int seconds) {
            walletSeconds = seconds;
            // Formats seconds as minutes and seconds, so 125 shows 2 and 5. The label check covers
            // screens where the dashboard has been torn down.
            if (walletLabel != null && !walletLabel.IsDisposed) walletLabel.Text = (seconds / 60) + " мин " + (seconds % 60) + " с";
        }

        private void UpdateButtons() {
            // Does nothing before the first dashboard exists.
            if (play == null || stop == null) return;
            GameChoice game = games.SelectedItem as GameChoice;
            // The picker appears only when there are several games. A single game is shown as
            // plain text, and no games shows neither.
            games.Visible = games.Items.Count > 1; gameName.Visible = games.Items.Count == 1 && game != null; gameName.Text = game == null ? "" : game.Title;
            play.Text = game != null && game.Continuing ? "Продолжить" : "Играть";
            // Play needs an idle, session-free window with no foreign session, an available
            // selected game and a positive balance.
            play.Enabled = !loading && !stopping && sessionId == null && !sessionElsewhere && game != null && game.Status == "available" && walletSeconds > 0;
            stop.Visible = sessionId != null; stop.Enabled = !stopping; games.Enabled = !loading && !stopping && sessionId == null && !sessionElsewhere;
            // Status text is rewritten only when idle. During loading, stopping or a session, the
            // text set by the active operation is kept.
            if (sessionId == null && !loading && !stopping) {
                if (sessionElsewhere) { gameStatus.ForeColor = TEXT; gameStatus.Text = "Игра идёт в другом окне. Продолжи там или закончи сеанс, чтобы начать здесь."; return; }
                gameStatus.ForeColor = game != null && game.Status == "available" ? Color.FromArgb(174, 239, 207) : TEXT;
                if (game == null) gameStatus.Text = "Доступных игр пока нет.";
                else if (game.Status == "available") gameStatus.Text = walletSeconds > 0 ? (game.Continuing ? "Свободна та же PS5. Можно продолжить." : "PS5 свободна. Можно играть.") : "Игровое время закончилось.";
                else if (game.Continuing) gameStatus.Text = "PS5 прошлого сеанса пока недоступна. Статус обновится автоматически.";
                else if (game.Status == "busy" || game.Status == "releasing") gameStatus.Text = "PS5 занята. Статус обновляется автоматически."; else gameStatus.Text = "PS5 пока недоступна. Попробуй позже.";
            }
        }

        /// <summary>
        /// Runs on each tick and at dashboard start. The loading flag prevents overlap, and a
        /// stopped timer means the dashboard is gone. With a session it sends a heartbeat and
        /// renders the reply; when the session has ended it turns the end reason into a notice and
        /// reloads the games. Without a session it only reloads. Any error becomes the notice.
        /// </summary>
        private async void RefreshPlayer(string notice) {
            if (loading || stopping || closing || games == null || games.IsDisposed || !refresh.Enabled) return; loading = true;
            try {
                if (sessionId != null) {
                    string active = sessionId;
                    Dictionary<string, object> heartbeat = await Call("/api/pilot/sessions/" + active + "/heartbeat", "POST", new { });
                    // Results are discarded when the window began closing or stopping, polling
                    // stopped, or the session changed during the heartbeat.
                    if (closing || stopping || !refresh.Enabled || active != sessionId) return;
                    if (heartbeat.TryGetValue("availableSeconds", out object heartbeatSeconds)) SetWallet(Convert.ToInt32(heartbeatSeconds));
                    Dictionary<string, object> activeSession = heartbeat["session"] as Dictionary<string, object>;
                    await RenderSession(activeSession);
                    // RenderSession cleared sessionId only if the server reported the session
                    // ended or replaced. In that case the game list is reloaded below.
                    if (sessionId != null) return;
                    notice = EndMessage(activeSession);
                }
                await ReloadGames();
            } catch (Exception error) { notice = error.Message; }
            finally {
                loading = false;
                if (!closing && refresh.Enabled) {
                    UpdateButtons();
                    // A notice is shown after the buttons update so it overrides their default
                    // status text, except while a stop owns the message.
                    if (notice != "" && !stopping) gameStatus.Text = notice;
                }
            }
        }

        /// <summary>
        /// Fetches the pilot state, rebuilds the game list, and keeps the previous selection by
        /// title, falling back to the first entry. If "B" was selected and the list comes back as
        /// A, B, C, index 1 is reselected.
        /// </summary>
        private async Task ReloadGames() {
            Dictionary<string, object> response = await Call("/api/pilot", "GET", null);
            if (closing || !refresh.Enabled) return;
            object ready;
            // Only a JSON boolean true counts as ready. A missing or non-boolean value means not
            // ready.
            relayAvailable = response.TryGetValue("relayReady", out ready) && ready is bool && (bool)ready;
            GameChoice selected = games.SelectedItem as GameChoice;
            string title = selected == null ? "" : selected.Title;
            games.Items.Clear(); int selectedIndex = 0;
            foreach (object item in ((System.Collections.IEnumerable)response["games"])) {
                Dictionary<string, object> row = (Dictionary<string, object>)item;
                object value; GameChoice entry = new GameChoice { Title = Value(row, "title"), Status = Value(row, "status"),
                    Continuing = row.TryGetValue("continuing", out value) && value is bool && (bool)value };
                if (entry.Title == title) selectedIndex = games.Items.Count; games.Items.Add(entry);
            }
            if (games.Items.Count > 0) games.SelectedIndex = selectedIndex;
            SetWallet(Convert.ToInt32(response["availableSeconds"]));
            Dictionary<string, object> active = response["session"] as Dictionary<string, object>;
            // With no own session, any session the server reports counts as running elsewhere.
            sessionElsewhere = active != null && Value(active, "id") != sessionId;
            // A session this window owns is rendered from the same reply, which may end it
            // locally.
            if (sessionId != null) await RenderSession(active);
        }

        private async void StartSession() {
            GameChoice choice = games.SelectedItem as GameChoice;
            // The enabled state of the play button acts as the precondition check. starting defers
            // user closes, and loading blocks refreshes during the request.
            if (!play.Enabled || choice == null) return; starting = true; loading = true; UpdateButtons(); gameStatus.Text = "Сервер назначает PS5…"; string resultMessage = "";
            try {
                // A network stream is required unless the server is loopback. A loopback server
                // may fall back to the embedded presentation.
                if (!relayAvailable && !new Uri(server).IsLoopback) throw new InvalidOperationException("Сетевой поток PS5 пока недоступен на сервере.");
                Dictionary<string, object> response = await Call("/api/pilot/sessions", "POST", new { game = choice.Title, presentation = relayAvailable ? "relay" : "embedded" });
                Dictionary<string, object> created = response["session"] as Dictionary<string, object>;
                // When created is not true, the server returned an existing session instead of a
                // new one, so the window treats it as running elsewhere. If a close was requested
                // during the call, the new id is kept so the deferred Close can end it.
                object createdValue; if (response.TryGetValue("created", out createdValue) && createdValue is bool && (bool)createdValue) { sessionId = Value(created, "id"); if (closing || closeAfterStart || !refresh.Enabled) return; await RenderSession(created); } else sessionElsewhere = true;
            } catch (Exception error) { resultMessage = error.Message; }
            finally {
                // The deferred Close runs after starting is cleared, so FormClosing proceeds and
                // EndBeforeExit ends the session just created.
                loading = false; starting = false; if (closeAfterStart) Close();
                if (!closing && refresh.Enabled) { UpdateButtons(); if (resultMessage != "") gameStatus.Text = resultMessage; }
            }
        }

        /// <summary>
        /// Reconciles one server session record with local state. A null or ended record, or one
        /// with a different id, drops the local session and tears down playback. Otherwise it
        /// updates the status, opens the matching presentation and refreshes the buttons.
        /// </summary>
        private async Task RenderSession(Dictionary<string, object> record) {
            // Value tolerates a null record, so state is an empty string in that case before the
            // null check below.
            string state = Value(record, "state");
            if (record == null || state == "ended" || Value(record, "id") != sessionId) sessionId = null;
            // Poll faster while the assigned PS5 is connecting.
            refresh.Interval = state == "connecting" ? 500 : 3200;
            if (sessionId == null) { ClosePresentation(); return; }
            gameStatus.ForeColor = TEXT;
            if (state == "connecting") gameStatus.Text = "Подключаем назначенную PS5…";
            else { long seconds = Math.Max(0L, (Convert.ToInt64(record["deadline"]) - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 999) / 1000); gameStatus.Text = "Идёт игра  ·  Осталось " + (seconds / 60) + " мин " + (seconds % 60) + " с"; }
            string id = sessionId;
            // A webrtc transport opens the network view. Otherwise a record carrying a surface is
            // attached natively, and a record with neither only updates the status.
            if (Value(record, "transport") == "webrtc") await PresentNetworkGame(id);
            else if (record.TryGetValue("surface", out object surface))
                await PresentGame(id, state, Value(record, "game"), surface as Dictionary<string, object>);
            // The presentation may have ended or replaced the session during the await, so the
            // status copy and button update are skipped in that case.
            if (sessionId != id || closing || stopping) return;
            if (presentation != null) presentation.SetStatus(gameStatus.Text);
            UpdateButtons();
        }

        /// <summary>
        /// Creates the native presentation once per session and attaches it to the surface's handle
        /// and process id. An attach failure rejects the surface while connecting, or ends the
        /// session afterwards, and then surfaces an error. Each new presentation is acknowledged to
        /// the server once.
        /// </summary>
        private async Task PresentGame(string id, string state, string game, Dictionary<string, object> surface) {
            if (presentation == null) {
                GamePresentation created = new GamePresentation(game, this, EndSession);
                body.Controls.Add(created);
                created.BringToFront();
                if (!created.Attach(Value(surface, "handle"), Value(surface, "processId"))) {
                    created.Dispose();
                    // While connecting the surface is rejected rather than the session ended, so
                    // the server can handle the failed attach for a session that has not started
                    // playing.
                    string route = state == "connecting" ? "/reject-surface" : "/end";
                    await Call("/api/pilot/sessions/" + id + route, "POST", new { });
                    if (sessionId == id) sessionId = null;
                    throw new InvalidOperationException("Не удалось открыть игровой экран. Попробуй запустить игру ещё раз.");
                }
                presentation = created; SetPlaybackVisible(true);
            }
            if (!presentationAcknowledged) {
                await Call("/api/pilot/sessions/" + id + "/present", "POST", new { });
                // The acknowledgement counts only if the session is still current, so a later
                // render retries it otherwise.
                if (sessionId == id && !closing && !stopping) presentationAcknowledged = true;
            }
        }

        /// <summary>
        /// Tears down both presentation kinds, resets the acknowledgement for the next session, and
        /// brings the dashboard back.
        /// </summary>
        private void ClosePresentation() {
            CloseNetworkPresentation();
            if (presentation != null) presentation.Dispose();
            presentation = null; presentationAcknowledged = false;
            SetPlaybackVisible(false);
        }

        private void SetPlaybackVisible(bool visible) {
            header.Visible = !visible;
            if (dashboard != null && !dashboard.IsDisposed) dashboard.Visible = !visible;
            // Enter is detached from the play button during playback, so key presses inside the
            // game do not start another session.
            AcceptButton = visible || play == null || play.IsDisposed ? null : play;
        }

        private string EndMessage(Dictionary<string, object> record) {
            // Maps the server's end reason to a player message. Launch errors and connection
            // timeouts share one message, and unknown or missing reasons get the generic one.
            switch (Value(record, "reason")) {
                case "launch-error": case "connection-timeout": return "PS5 не подключилась. Игровое время сохранено. Попробуй снова позже.";
                case "connection-lost": return "Связь с PS5 прервалась. Сеанс завершён.";
                case "time-limit": return "Игровое время закончилось.";
            }
            return "Сеанс завершён.";
        }

        private async void EndSession() {
            if (sessionId == null || stopping) return;
            // The id is copied before the await so the end request targets the session that was
            // active when the stop began.
            string active = sessionId; stopping = true; UpdateButtons(); if (presentation != null) presentation.SetEnding();
            string message;
            try {
                await Call("/api/pilot/sessions/" + active + "/end", "POST", new { });
                sessionId = null;
                ClosePresentation();
                await ReloadGames(); message = "Сеанс завершён.";
            } catch (Exception error) {
                message = error.Message;
                if (presentation != null) presentation.ShowStopError(message);
            }
            stopping = false;
            if (!closing && refresh.Enabled) { UpdateButtons(); gameStatus.Text = message; }
        }

        /// <summary>
        /// Runs synchronously on the UI thread so the end request is sent before the window closes
        /// or logout swaps the cookie jar. Failures are ignored and the local session is always
        /// cleared.
        /// </summary>
        private void EndBeforeExit() {
            refresh.Stop(); ClosePresentation();
            if (sessionId == null) return;
            try { Api("/api/pilot/sessions/" + sessionId + "/end", "POST", new { }); }
            catch { }
            finally { sessionId = null; }
        }

        /// <summary>
        /// Runs Api on the thread pool with the jar held in cookies at the moment the request runs.
        /// </summary>
        private Task<Dictionary<string, object>> Call(string route, string method, object data) { return Task.Run(() => Api(route, method, data)); }

        /// <summary>
        /// Disables every login input and tool button together. The cancel button is managed
        /// separately by the browser flow.
        /// </summary>
        private void SetSignInBusy(bool busy) {
            signingIn = busy; signInButton.Enabled = !busy; browserButton.Enabled = !busy; emailBox.Enabled = !busy; passwordBox.Enabled = !busy;
            rememberLogin.Enabled = !busy; createAccountButton.Enabled = !busy; showPasswordButton.Enabled = !busy; loginSettingsButton.Enabled = !busy; serverButton.Enabled = !busy;
        }

        private async void SignInWithPassword(object sender, EventArgs args) {
            if (signingIn) return;
            string email = emailBox.Text.Trim(), password = passwordBox.Text;
            // Empty fields are rejected locally, and focus moves to the first missing one.
            if (email.Length == 0 || password.Length == 0) { signInStatus.Text = "Укажи почту и пароль."; (email.Length == 0 ? emailBox : passwordBox).Focus(); return; }
            // A fresh jar keeps a failed attempt from touching the current cookies. It is adopted
            // only once both calls succeed.
            CookieContainer session = new CookieContainer();
            SetSignInBusy(true); signInStatus.Text = "Входим в telvirel…"; bool signedIn = false;
            try {
                Dictionary<string, object> login = await Task.Run(() => Api("/api/auth/login", "POST", new { email = email, password = password }, session));
                Dictionary<string, object> wallet = await Task.Run(() => Api("/api/wallet", "GET", null, session));
                // Once the window is closing, the results are dropped and the login screen is left
                // as is.
                if (closing) return;
                CompleteLogin(login["user"] as Dictionary<string, object>, wallet, session); signedIn = true;
            } catch (Exception error) { if (!closing) signInStatus.Text = error.Message; }
            finally { signingIn = false; if (!closing && !signedIn) { SetSignInBusy(false); passwordBox.SelectAll(); passwordBox.Focus(); } }
        }
        private void CompleteLogin(Dictionary<string, object> account, Dictionary<string, object> wallet, CookieContainer session) {
            // The signed-in jar becomes the default for Api. The balance must be present as
            // availableSeconds in the wallet reply.
            cookies = session; playerEmail = Value(account, "email"); walletSeconds = Convert.ToInt32(wallet["availableSeconds"]);
            // An unchecked box deletes any token saved earlier for this server.
            if (rememberLogin.Checked) SaveLogin(session); else ForgetLogin();
            ShowDashboard();
        }

        // Scope the encrypted token by the selected server origin; deleting the file forgets the login.
        private byte[] LoginScope { get { return Encoding.UTF8.GetBytes(server); } }
        /// <summary>
        /// Names the token file by the uppercase hex SHA-256 of the server address, so each server
        /// has its own 64-character file name in the data folder.
        /// </summary>
        private string LoginFile() {
            using (SHA256 hasher = SHA256.Create()) {
                string label = BitConverter.ToString(hasher.ComputeHash(LoginScope)).Replace("-", "");
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), DataFolder, "session-" + label + ".bin");
            }
        }
        private void SaveLogin(CookieContainer session) {
            try {
                // Only the session cookie's value is stored. Nothing is written when the server
                // set no such cookie.
                Cookie token = session.GetCookies(new Uri(server))[SessionCookie]; if (token == null) return;
                string file = LoginFile(); Directory.CreateDirectory(Path.GetDirectoryName(file));
                // DPAPI with CurrentUser scope and the server bytes as extra entropy means only
                // this Windows user, with the same server address, can decrypt it.
                byte[] protectedToken = ProtectedData.Protect(Encoding.UTF8.GetBytes(token.Value), LoginScope, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(file, protectedToken);
            } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (CryptographicException) { }
        }
        private void ForgetLogin() {
            // File.Delete does not throw for a missing file, so forgetting is a no-op when nothing
            // was saved.
            try { File.Delete(LoginFile()); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        private async void RestoreLogin() {
            // Does nothing when no token was saved for the current server.
            string file = LoginFile(); if (!File.Exists(file)) return;
            SetSignInBusy(true); signInStatus.Text = "Проверяем сохранённый вход…"; bool restored = false;
            try {
                byte[] protectedToken = File.ReadAllBytes(file);
                string token = Encoding.UTF8.GetString(ProtectedData.Unprotect(protectedToken, LoginScope, DataProtectionScope.CurrentUser));
                CookieContainer session = new CookieContainer(); Uri uri = new Uri(server);
                // Rebuilds the session cookie for the root path as HttpOnly, and Secure only on
                // https, matching how the server cookie is used.
                session.Add(uri, new Cookie(SessionCookie, token, "/") { HttpOnly = true, Secure = uri.Scheme == Uri.UriSchemeHttps });
                Dictionary<string, object> account = await Task.Run(() => Api("/api/me", "GET", null, session));
                if (closing) return;
                Dictionary<string, object> user = account["user"] as Dictionary<string, object>;
                // A reply without a user means the token is no longer valid. The file is deleted
                // and the player asked to sign in again.
                if (user == null) { ForgetLogin(); signInStatus.Text = "Срок входа истёк. Войди ещё раз."; return; }
                Dictionary<string, object> wallet = await Task.Run(() => Api("/api/wallet", "GET", null, session));
                if (closing) return;
                CompleteLogin(user, wallet, session); restored = true;
            } catch (CryptographicException) { ForgetLogin(); if (!closing) signInStatus.Text = "Войди ещё раз."; }
            catch (Exception error) { if (!closing) signInStatus.Text = error.Message; }
            finally { signingIn = false; if (!closing && !restored) SetSignInBusy(false); }
        }

        /// <summary>
        /// Adapts the button's EventHandler signature to the shared browser flow in login mode.
        /// </summary>
        private void BeginBrowserSignIn(object sender, EventArgs args) { OpenBrowserSignIn(false); }
        /// <summary>
        /// Runs the browser hand-off. It registers BrowserSignIn's challenge, state and port with
        /// the server, opens the login or registration page with the returned request id, waits off
        /// the UI thread for the code, and exchanges it with the verifier. Cancellation comes from
        /// the cancel button or FormClosing, and each failure type maps to its own status text.
        /// </summary>
        private async void OpenBrowserSignIn(bool createAccount) {
            if (signingIn) return;
            CancellationTokenSource cancellation = new CancellationTokenSource(); browserSignIn = cancellation;
            CookieContainer session = new CookieContainer(); BrowserSignIn handoff = null; string request = null; bool success = false;
            SetSignInBusy(true); browserButton.Visible = false; createAccountButton.Visible = false; cancelSignIn.Visible = true; cancelSignIn.Enabled = true;
            signInStatus.Text = "Открываем сайт telvirel…";
            try {
                handoff = new BrowserSignIn();
                Dictionary<string, object> start = await WindowsSignInCall("start", new { challenge = handoff.Challenge, state = handoff.State, port = handoff.Port }, session);
                request = Value(start, "request");
                // The request id must be exactly 64 lowercase hex characters before it is placed
                // into the browser URL.
                if (!Regex.IsMatch(request, "^[a-f0-9]{64}$")) throw new InvalidOperationException("Не удалось начать вход. Попробуй ещё раз.");
                // A cancel that arrived during the start call stops the flow before the browser
                // opens.
                cancellation.Token.ThrowIfCancellationRequested();
                Process.Start(server + (createAccount ? "/#/register?windows=" : "/#/login?windows=") + request);
                signInStatus.Text = createAccount ? "Создай аккаунт в браузере и подтверди вход." : "Подтверди вход в браузере.";
                string code = await Task.Run(() => handoff.WaitForCode(cancellation.Token));
                cancellation.Token.ThrowIfCancellationRequested();
                Dictionary<string, object> exchange = await WindowsSignInCall("exchange", new { request = request, code = code, verifier = handoff.Verifier }, session);
                Dictionary<string, object> account = exchange["user"] as Dictionary<string, object>;
                Dictionary<string, object> wallet = await Task.Run(() => Api("/api/wallet", "GET", null, session));
                // Cancellation is checked once more before the session is adopted, so a late
                // cancel still wins.
                cancellation.Token.ThrowIfCancellationRequested(); handoff.Complete(true);
                CompleteLogin(account, wallet, session); success = true; ActivatePlayer();
            } catch (OperationCanceledException) { if (!closing) signInStatus.Text = "Вход отменён."; }
            catch (SocketException) { if (!closing) signInStatus.Text = "Не удалось открыть соединение для входа. Попробуй снова."; }
            catch (Win32Exception) { if (!closing) signInStatus.Text = "Не удалось открыть браузер. Проверь, что выбран браузер по умолчанию."; }
            catch (Exception error) { if (!closing) signInStatus.Text = error.Message; }
            finally { if (handoff != null) handoff.Dispose(); }
            // After a failed or cancelled attempt that got as far as a request id, the server
            // request is cancelled, and any cookies set along the way are logged out so no
            // orphaned session remains.
            if (!success && request != null) {
                try { await WindowsSignInCall("cancel", new { request = request, verifier = handoff.Verifier }, session); } catch (Exception) { }
                if (session.Count > 0) { try { await Task.Run(() => Api("/api/auth/logout", "POST", new { }, session)); } catch (Exception) { } }
            }
            cancellation.Dispose(); browserSignIn = null; signingIn = false;
            // Unless sign-in succeeded, the login row returns to its normal buttons. On success
            // the dashboard has already replaced it.
            if (!closing && !success) { SetSignInBusy(false); cancelSignIn.Visible = false; browserButton.Visible = true; createAccountButton.Visible = true; }
        }
        private Task<Dictionary<string, object>> WindowsSignInCall(string action, object payload, CookieContainer session) { return Task.Run(() => Api("/api/auth/windows/" + action, "POST", payload, session)); }
        private void CancelBrowserSignIn() {
            // Disabling the button prevents repeat cancels while the waiting task unwinds.
            if (browserSignIn == null) return; browserSignIn.Cancel(); cancelSignIn.Enabled = false;
        }

        /// <summary>
        /// Carries the HTTP status alongside the message shown to the player.
        /// </summary>
        private sealed class ApiError : Exception {
            public readonly HttpStatusCode Status;
            public ApiError(HttpStatusCode status, string message) : base(message) { Status = status; }
        }
        /// <summary>
        /// ToString supplies the text the combo box displays for each game.
        /// </summary>
        private sealed class GameChoice { public string Title; public string Status; public bool Continuing; public override string ToString() { return Title; } }
    }
}
