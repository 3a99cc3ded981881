/*
 * Starts the launcher: clears what the last self-update left behind, then runs the launcher
 * window, telling it whether this start follows a self-update. Both windows share one browser
 * environment and scale their sizes to the screen's DPI through this class.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace SonDurakLauncher
{
    static class Program
    {
        // Passed by Restart to the new launcher after a self-update.
        const string UpdatedFlag = "--updated";

        static Task<CoreWebView2Environment> env;

        [STAThread]
        static void Main(string[] args)
        {
            Updater.CleanupOldLauncherFiles();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new LauncherForm(args.Contains(UpdatedFlag)));
        }

        // A size given at 96 DPI, scaled to the screen's DPI.
        public static Size ScaledSize(int w, int h)
        {
            using (var g = Graphics.FromHwnd(IntPtr.Zero))
                return new Size((int)Math.Round(w * g.DpiX / 96), (int)Math.Round(h * g.DpiY / 96));
        }

        // Created on first use and shared by the launcher and game windows, with the browser's
        // data kept under DataDir.
        public static Task<CoreWebView2Environment> GetEnv()
        {
            return env ?? (env = CoreWebView2Environment.CreateAsync(null, Path.Combine(Config.DataDir, "WebView2")));
        }

        // Starts the launcher's exe again, which a self-update has just replaced.
        public static void Restart()
        {
            Process.Start(new ProcessStartInfo(Application.ExecutablePath, UpdatedFlag) { UseShellExecute = false });
        }
    }
}
