/*
 * Where the launcher lives and keeps its data, which GitHub servers it asks and with what token,
 * and which entries of the game folder an install keeps. The addresses and the token can be set
 * through environment variables; everything else follows from the running exe and the user's
 * local application data.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace SonDurakLauncher
{
    static class Config
    {
        // The folder of the running exe, where a self-update swaps files.
        public static string AppDir { get { return Path.GetDirectoryName(Application.ExecutablePath); } }

        public static string DataDir
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "SonDurakLauncher");
            }
        }

        // No trailing separator: Updater.InstallAsync cuts relative paths at its length plus one.
        public static string GameDir { get { return Path.Combine(DataDir, "game"); } }
        public static string StateFile { get { return Path.Combine(DataDir, "state.json"); } }

        // Unset means anonymous requests.
        public static string Token { get { return Environment.GetEnvironmentVariable("SONDURAK_GITHUB_TOKEN"); } }

        // Roots under which the owner's repositories are named.
        public static string ApiRoot
        {
            get { return Environment.GetEnvironmentVariable("SONDURAK_API_ROOT") ?? "https://api.github.com/repos/example-user/"; }
        }
        public static string RawRoot
        {
            get { return Environment.GetEnvironmentVariable("SONDURAK_RAW_ROOT") ?? "https://raw.githubusercontent.com/example-user/"; }
        }

        // What an install keeps of the game folder: a trailing "/" names a folder, anything else
        // one file.
        public static readonly string[] Runtime = { "index.html", "news.json", "assets/", "js/" };
    }
}
