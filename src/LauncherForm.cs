/*
 * Runs the launcher's own page in a borderless WebView2 window and acts as its back end. The page
 * sends JSON objects with a cmd field, and the form answers with state, progress and game
 * messages. Each check first tries a self-update of the launcher, then fetches remote info and
 * news. If the game files are identical it adopts the new version quietly; otherwise it builds an
 * install plan. SendState reduces the busy, offline, error, install and version fields to one
 * status string. Play opens a single GameForm or forwards join and host requests to the open one,
 * relays its messages, and on close adds play time and, unless an install runs, checks again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SonDurakLauncher
{
    public class LauncherForm : Form
    {
        readonly WebView2 web;
        readonly JavaScriptSerializer json = new JavaScriptSerializer();

        // The lobby news persists between launches so it can appear the instant the
        // window opens.
        static string NewsCache { get { return Path.Combine(Config.DataDir, "news.json"); } }

        RemoteInfo remote;
        LocalState local;
        /// <summary>
        /// busy covers a game install and selfUpdating a launcher update, while offline and error
        /// are reset at the start of each check.
        /// </summary>
        bool busy, offline, selfUpdating;
        readonly bool justUpdated;
        /// <summary>
        /// Set only when the remote version differs from the installed one and files must actually
        /// change.
        /// </summary>
        Updater.Plan plan;
        string error;
        /// <summary>
        /// Null when no game window is open, because FormClosed clears it.
        /// </summary>
        GameForm game;

        public LauncherForm(bool justUpdated = false)
        {
            this.justUpdated = justUpdated;
            Text = "Son Durak Launcher";
            // The markup draws its own title bar with a close button of its own.
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(7, 9, 13);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            ClientSize = Program.ScaledSize(1200, 700);

            web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(7, 9, 13) };
            Controls.Add(web);
            // Browser startup is deferred to Load, and InitAsync catches its own startup failure.
            Load += async (o, e) => await InitAsync();
            if (Environment.GetEnvironmentVariable("SONDURAK_TEST_OFFSCREEN") == "1")
            {
                StartPosition = FormStartPosition.Manual;
                Location = new Point(-5000, -5000);
                ShowInTaskbar = false;
            }
            FormClosing += (o, e) =>
            {
                // Closing the window while a game is running would orphan it — keep the
                // launcher alive, minimized, until the match is over.
                if (e.CloseReason == CloseReason.UserClosing && game != null && !game.IsDisposed)
                {
                    // Only user closes are held back; other close reasons still end the launcher
                    // with the game open.
                    e.Cancel = true;
                    WindowState = FormWindowState.Minimized;
                }
            };
        }

        async Task InitAsync()
        {
            try
            {
                var env = await Program.GetEnv();
                await web.EnsureCoreWebView2Async(env);
            }
            catch (Exception ex)
            {
                // Without a working browser core the launcher cannot show anything, so it reports
                // the error in the current language and closes.
                MessageBox.Show(Lang.T("WebView2 başlatılamadı: ", "Could not start WebView2: ") + ex.Message,
                    "Son Durak", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                Close();
                return;
            }
            var cw = web.CoreWebView2;
            cw.Settings.AreDefaultContextMenusEnabled = false;
            cw.Settings.IsZoomControlEnabled = false;
            cw.Settings.IsStatusBarEnabled = false;
            cw.Settings.AreDevToolsEnabled = Environment.GetEnvironmentVariable("SONDURAK_DEVTOOLS") == "1";
            cw.WebMessageReceived += OnMessage;
            // Popups from the launcher page go through OpenUrl, which drops anything that is not
            // http or https.
            cw.NewWindowRequested += (o, e) => { e.Handled = true; OpenUrl(e.Uri); };
            Ui.Prepare();
            // The page is served from Ui.Folder under its own virtual host, separate from the
            // game's.
            cw.SetVirtualHostNameToFolderMapping(
                "launcher.sondurak", Ui.Folder, CoreWebView2HostResourceAccessKind.Allow);
            cw.Navigate(Ui.Url);
        }

        void Send(object msg)
        {
            // Messages sent before the browser core is ready are dropped.
            if (web.CoreWebView2 == null) return;
            web.CoreWebView2.PostWebMessageAsJson(json.Serialize(msg));
        }

        void SendState()
        {
            // The local state is reread from disk on every call, so installs and quietly adopted
            // versions show up at once.
            local = Updater.LoadState();
            bool installed = Updater.IsInstalled(local);
            string st;
            // Order matters: a launcher update outranks an install, which outranks a running
            // check. For example, an installed game whose check went offline has remote null and
            // reports ready, while the same case without a game reports offlineNoGame.
            if (selfUpdating) st = "selfUpdate";
            else if (busy) st = "busy";
            else if (remote == null && !offline && error == null) st = "checking";
            else if (!installed) st = remote == null ? "offlineNoGame" : "notInstalled";
            else if (remote != null && remote.Sha != local.sha) st = "update";
            else st = "ready";

            // The installed game's own news file is the fallback when the launcher has no cached
            // copy.
            var gameNews = Path.Combine(Config.GameDir, "news.json");
            Send(new {
                type = "state", status = st, installed = installed, offline = offline,
                error = error, plan = plan == null ? null : new { files = plan.Files, bytes = plan.Bytes },
                version = Application.ProductVersion,
                // Set when this run follows a self-update, so the page can say so.
                launcherUpdated = justUpdated,
                lang = Lang.Current,
                // Documents, not plain strings, so the page does not parse them again.
                news = ReadJson(File.Exists(NewsCache) ? NewsCache : gameNews),
                // The changelog on disk belongs to the build that is installed.
                installedVersion = installed ? NewsVersion(gameNews) : null,
                // The launcher's own copy, which may already describe a newer build.
                latestVersion = NewsVersion(NewsCache),
                playSeconds = PlayStats.Seconds, lastPlayed = PlayStats.LastPlayed,
                anomalies = installed ? ReadJson(Path.Combine(Config.GameDir, "assets", "anomalies.json")) : null
            });
        }

        // A JSON file read as a document, or null if it is missing or unreadable.
        object ReadJson(string file)
        {
            try { return File.Exists(file) ? json.DeserializeObject(File.ReadAllText(file, Encoding.UTF8)) : null; }
            catch { return null; }
        }

        // The version of the newest change listed.
        string NewsVersion(string file)
        {
            try
            {
                // Expects {"notes":[{"version":...},...]} with the newest note first. A missing
                // notes key or any other shape mismatch throws and yields null.
                var news = ReadJson(file) as Dictionary<string, object>;
                var notes = news != null ? news["notes"] as System.Collections.IList : null;
                return notes != null && notes.Count > 0
                    ? ((Dictionary<string, object>)notes[0])["version"] as string
                    : null;
            }
            catch { return null; }
        }

        async Task CheckAsync()
        {
            // remote is cleared and state is sent at once, so the page shows checking while the
            // network calls run.
            error = null; offline = false; remote = null; SendState();
            plan = null;
            try
            {
                // The launcher updates itself first.
                if (Updater.SelfUpdateAllowed)
                {
                    string self = null; List<LauncherFile> files = null;
                    // Failing to plan a launcher update is ignored, so the game check still runs.
                    try { var p = await Task.Run(() => Updater.LauncherPlanAsync(CancellationToken.None)); self = p.commit; files = p.files; }
                    catch { }
                    // Only a successful self-update ends the check here, since the launcher is
                    // restarting.
                    if (files != null && files.Count > 0 && await SelfUpdateAsync(self, files)) return;
                }
                // The work runs on the thread pool, and await resumes on the UI thread, so the
                // fields below are set there.
                remote = await Task.Run(() => Updater.CheckAsync(CancellationToken.None));
                // The changelog travels with what it describes, so it can be shown
                // the moment the window opens — before the game itself is fetched.
                try
                {
                    var news = await Task.Run(() => Updater.NewsJsonAsync(remote.Sha, CancellationToken.None));
                    if (news != null)
                        File.WriteAllText(NewsCache, news, Encoding.UTF8);
                }
                catch { /* the cached copy, if any, stays */ }
                var st = Updater.LoadState();
                // Equal identifiers mean the install is current, so no plan is built.
                if (remote.Sha != st.sha)
                {
                    plan = await Task.Run(() => Updater.PlanAsync(remote, CancellationToken.None));
                    // Only the tree *version* differs — game files are byte-identical.
                    // Adopt it quietly instead of making the player download nothing.
                    if (Updater.IsInstalled(st) && plan.Files == 0 && !plan.Removals)
                    {
                        // Recording the new version locally makes the next SendState see matching
                        // identifiers and report ready.
                        Updater.MarkCurrent(remote);
                        plan = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Connection failures and timeouts set offline instead of error. For example, a
                // timed-out request on an installed game ends as ready with offline true.
                if (ex is HttpRequestException || ex.InnerException is WebException || ex is TaskCanceledException)
                    offline = true;
                else error = ex.Message;
            }
            SendState();
        }

        // false unless the update actually went through — a failure has to reach the normal
        // check path, because a launcher that stopped looking would strand everyone behind a
        // bad release with no way for the fix to reach them.
        async Task<bool> SelfUpdateAsync(string commit, List<LauncherFile> files)
        {
            // The status switches to selfUpdate, and the launcher's download reports through the
            // same progress messages as a game install.
            selfUpdating = true;
            SendState();
            // A Progress created on the UI thread raises its callback there, so Send runs where
            // the browser control can be used.
            var progress = new Progress<Progress>(p => Send(new { type = "progress",
                done = p.Done, total = p.Total, files = p.Files, filesTotal = p.FilesTotal, current = p.Current }));
            try
            {
                await Task.Run(() => Updater.ApplyLauncherUpdateAsync(commit, files, progress, CancellationToken.None));
                Program.Restart();
                Close();
                return true;
            }
            catch { error = "launcher-update"; }
            selfUpdating = false;
            return false;
        }

        async Task InstallAsync()
        {
            // Ignored while another install runs or before a check has produced remote info.
            if (busy || remote == null) return;
            busy = true; error = null; SendState();
            var progress = new Progress<Progress>(p => Send(new { type = "progress",
                done = p.Done, total = p.Total, files = p.Files, filesTotal = p.FilesTotal, current = p.Current }));
            try
            {
                await Task.Run(() => Updater.InstallAsync(remote, progress, CancellationToken.None));
            }
            catch (Exception ex) { error = ex.Message; }
            // busy is cleared whether the install succeeded or not, and the state reload shows
            // what actually got installed.
            busy = false;
            SendState();
        }

        void Play(string join = null, bool host = false)
        {
            // Nothing to launch before the game is installed.
            if (busy || !Updater.IsInstalled(Updater.LoadState())) return;
            if (game != null && !game.IsDisposed)
            {
                // The game's own window stays up between matches, so a new join or host
                // request goes to the running window.
                if (!string.IsNullOrEmpty(join))
                    game.PostJson(json.Serialize(new { type = "join", room = join }));
                else if (host)
                    game.PostJson(json.Serialize(new { type = "host" }));
                // Brings the running window to the front even when no join or host request was
                // passed.
                game.Activate();
                return;
            }
            // Play time counts from the window's creation to its close.
            game = new GameForm(join, host);
            playStart = DateTime.UtcNow;
            game.HostMessage += m =>
            {
                // A language change made over there is reflected here too.
                if (m.StartsWith("lang:")) SendState();
                // Every message, lang ones included, is also relayed to the page as from-game.
                Send(new { type = "from-game", msg = m });
            };
            game.FormClosed += (o, e) =>
            {
                // Cleared first, so the next Play creates a new window and the closing guard no
                // longer holds the launcher open.
                game = null;
                PlayStats.Add(DateTime.UtcNow - playStart);
                Send(new { type = "game-state", open = false });
                // The check is started without being awaited, so the handler returns at once and
                // the check continues on the UI thread. Skipped during an install, as the check
                // command is.
                SendState(); if (!busy) CheckAsync();
            };
            game.Show();
            Send(new { type = "game-state", open = true });
        }

        DateTime playStart;

        // Flashes the taskbar button while the window is not active.
        void Flash()
        {
            // Nothing to signal when the launcher is already the active window.
            if (ActiveForm == this) return;
            // uCount 3 limits the blinks, and a dwTimeout of 0 uses the system's default flash
            // rate.
            var inf = new FLASHWINFO { cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(FLASHWINFO)),
                hwnd = Handle, dwFlags = 0x3 | 0xC, uCount = 3, dwTimeout = 0 };
            FlashWindowEx(ref inf);
        }

        /// <summary>
        /// Sequential layout keeps the native field order, and cbSize tells the API the size of the
        /// structure it receives.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        struct FLASHWINFO { public uint cbSize; public IntPtr hwnd; public uint dwFlags; public uint uCount; public uint dwTimeout; }
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

        /// <summary>
        /// Malformed JSON, a non-object message or a missing or non-string cmd is ignored, and
        /// unknown commands fall through the switch.
        /// </summary>
        async void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            Dictionary<string, object> msg;
            try { msg = json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson); }
            catch { return; }
            string cmd;
            try { cmd = (string)msg["cmd"]; } catch { return; }

            switch (cmd)
            {
                case "check":
                    // Skipped during an install, so the remote info and plan the install uses stay
                    // as they are.
                    if (!busy) await CheckAsync();
                    break;
                case "install":
                    await InstallAsync(); break;
                // An update takes the same path as a fresh install, using the current remote info.
                case "update":
                    await InstallAsync(); break;
                case "play":
                    string join = msg.ContainsKey("join") ? msg["join"] as string : null;
                    // host must be a JSON true; the string "true" counts as false.
                    bool host = msg.ContainsKey("host") && msg["host"] is bool && (bool)msg["host"];
                    Play(join, host); break;
                case "to-game":
                    // Forwarded to the game window when it is open — otherwise dropped.
                    if (game != null && !game.IsDisposed && msg.ContainsKey("payload"))
                        game.PostJson(json.Serialize(msg["payload"]));
                    break;
                case "profile":
                    // Only the stored name changes: an open game window gets it only through a
                    // to-game message or the start URL of its next launch.
                    if (msg.ContainsKey("name") && msg["name"] is string)
                    {
                        Prefs.Set("name", (string)msg["name"]);
                    }
                    break;
                case "lang":
                    // A missing or invalid code leaves the language unchanged, but state is sent
                    // back either way so the page resyncs.
                    Lang.Set(msg.ContainsKey("lang") ? msg["lang"] as string : null);
                    SendState();
                    break;
                case "ready":
                    // Sent by the page once it has loaded.
                    await CheckAsync(); break;
                case "flash":
                    Flash(); break;
                case "folder":
                    // The folder is created first, so Explorer has something to open even before
                    // any install.
                    Directory.CreateDirectory(Config.GameDir);
                    System.Diagnostics.Process.Start("explorer.exe", Config.GameDir);
                    break;
                case "min":
                    WindowState = FormWindowState.Minimized;
                    break;
                case "close":
                    Close();
                    break;
                case "drag":
                    // Borderless window moved by the custom title bar.
                    ReleaseCapture();
                    // Mouse capture has to be released before this message, or the web control
                    // keeps the mouse and the move does not start.
                    SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
                    break;
            }
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool ReleaseCapture();
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// A null URL and non-web schemes are ignored.
        /// </summary>
        static void OpenUrl(string url)
        {
            // Only web links leave the window.
            if (url != null && (url.StartsWith("https://") || url.StartsWith("http://")))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
    }
}
