/*
 * Hosts the installed game page in a WebView2 window that opens maximized and then switches to
 * borderless fullscreen once it is shown. The constructor builds the control and leaves browser
 * setup to Load, which serves the page from the game folder under a virtual host. The page opens
 * with the language, the stored player name and either a room to join or a host flag in its query
 * string. Quit and fullscreen messages act on the window itself. Every other non-null string,
 * including lang and name messages after they update the preferences, goes to HostMessage
 * subscribers, while PostJson sends messages the other way.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SonDurakLauncher
{
    // The live game lives in its own window so it can run fullscreen while the
    // launcher stays open between matches.
    public class GameForm : Form
    {
        readonly WebView2 web;

        /// <summary>
        /// When a room code is given, the host flag is ignored in the start URL, because the join
        /// branch is taken first.
        /// </summary>
        public GameForm(string join = null, bool host = false)
        {
            Text = "Son Durak";
            BackColor = Color.Black;
            StartPosition = FormStartPosition.CenterScreen;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            ClientSize = Program.ScaledSize(1280, 740);
            MinimumSize = Program.ScaledSize(800, 500);
            // Maximized is the windowed fallback: SetFull records it as prevState on the first
            // switch, so leaving fullscreen returns the window to maximized.
            WindowState = FormWindowState.Maximized;

            web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(5, 7, 11) };
            Controls.Add(web);
            KeyPreview = true;

            // Test runs keep the window normal-sized, far off any screen and out of the taskbar,
            // and never switch to fullscreen.
            if (Environment.GetEnvironmentVariable("SONDURAK_TEST_OFFSCREEN") == "1")
            {
                WindowState = FormWindowState.Normal;
                StartPosition = FormStartPosition.Manual;
                Location = new Point(-5000, -5000);
                ShowInTaskbar = false;
            }
            else
            {
                // Fill the screen once the window is shown.
                Shown += (o, e) => SetFull(true);
            }
            Load += async (o, e) =>
            {
                // Settings and handlers can only be attached after this await, because
                // CoreWebView2 is null until the core has started.
                await web.EnsureCoreWebView2Async(await Program.GetEnv());
                var cw = web.CoreWebView2;
                cw.Settings.AreDefaultContextMenusEnabled = false;
                cw.Settings.IsZoomControlEnabled = false;
                cw.Settings.IsStatusBarEnabled = false;
                cw.Settings.AreDevToolsEnabled = Environment.GetEnvironmentVariable("SONDURAK_DEVTOOLS") == "1";
                cw.Settings.AreBrowserAcceleratorKeysEnabled = false;
                // The installed build serves its files from the game folder.
                cw.SetVirtualHostNameToFolderMapping(
                    "sondurak.game", Config.GameDir, CoreWebView2HostResourceAccessKind.Allow);
                cw.WebMessageReceived += (s2, a) =>
                {
                    string m;
                    // A message posted as JSON rather than as a plain string makes
                    // TryGetWebMessageAsString throw, so such messages are dropped.
                    try { m = a.TryGetWebMessageAsString(); } catch { return; }
                    if (m == "quit") { Close(); return; }
                    // Toggles against the current state, so the page does not need to know whether
                    // fullscreen is on.
                    if (m == "fullscreen") { SetFull(!full); return; }
                    if (m == null) return;
                    // Language and name are part of the shared preferences.
                    if (m.StartsWith("lang:")) Lang.Set(m.Substring(5));
                    if (m.StartsWith("name:")) Prefs.Set("name", m.Substring(5));
                    // The delegate is copied to a local first, so a subscriber removed between the
                    // check and the call cannot cause a null invoke.
                    var hm = HostMessage; if (hm != null) hm(m);
                };
                // Fullscreen requests from the page itself use the same borderless mode, and
                // SetFull ignores a request for the state already in effect.
                cw.ContainsFullScreenElementChanged += (s2, a) => SetFull(cw.ContainsFullScreenElement);
                cw.NewWindowRequested += (s2, a) =>
                {
                    // Marking the request handled stops WebView2 from opening its own popup: web
                    // links go to the default browser and any other scheme is discarded.
                    a.Handled = true;
                    if (a.Uri.StartsWith("https://") || a.Uri.StartsWith("http://"))
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(a.Uri) { UseShellExecute = true });
                };
                // For example, with language en, a stored name "Red Fox" and room AB3K9P, the
                // query becomes ?lang=en&name=Red%20Fox&join=AB3K9P.
                var go = "https://sondurak.game/index.html?lang=" + Lang.Current;
                var name = Prefs.Get("name") as string;
                if (name != null && name.Length > 0) go += "&name=" + Uri.EscapeDataString(name);
                if (!string.IsNullOrEmpty(join)) go += "&join=" + Uri.EscapeDataString(join);
                else if (host) go += "&host=1";
                cw.Navigate(go);
            };
        }

        // Messages from the game page, passed on to the launcher.
        public event Action<string> HostMessage;

        // Called by the launcher with a JSON message for the game page,
        // e.g. {"type":"join","room":"AB3K9P"}.
        public void PostJson(string json)
        {
            // Before the browser core exists there is nothing to post to, so the message is
            // silently dropped.
            var cw = web.CoreWebView2;
            if (cw != null) cw.PostWebMessageAsJson(json);
        }

        /// <summary>
        /// full mirrors whether borderless fullscreen is on, while prevState and prevBounds are
        /// written only when entering it and hold the window as it was just before.
        /// </summary>
        bool full;
        FormWindowState prevState;
        Rectangle prevBounds;
        void SetFull(bool on)
        {
            if (on == full) return;
            full = on;
            if (on)
            {
                prevState = WindowState; prevBounds = Bounds;
                // The window is switched to Normal first, so the new Bounds take effect instead of
                // the maximized size.
                WindowState = FormWindowState.Normal;
                FormBorderStyle = FormBorderStyle.None;
                // Screen.Bounds is the whole monitor the window is on, taskbar included, not just
                // its working area.
                Bounds = Screen.FromControl(this).Bounds;
            }
            else
            {
                // Border, bounds and then state are restored in the reverse of the order they were
                // set on entry.
                FormBorderStyle = FormBorderStyle.Sizable;
                Bounds = prevBounds;
                WindowState = prevState;
            }
        }
    }
}
