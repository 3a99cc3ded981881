/*
 * The launcher's own page travels inside the exe, so a self-update of the exe brings its page
 * along. Prepare writes it out under the data directory, where the launcher window serves it from
 * its virtual host.
 */
using System.IO;

namespace SonDurakLauncher
{
    static class Ui
    {
        // The page's file name, which is also its resource name in the exe.
        const string Page = "index.html";

        public static string Folder { get { return Path.Combine(Config.DataDir, "ui"); } }
        public static string Url { get { return "https://launcher.sondurak/" + Page; } }

        // Replaces whatever an older launcher left in Folder with this exe's page.
        public static void Prepare()
        {
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
            Directory.CreateDirectory(Folder);
            using (var res = typeof(Ui).Assembly.GetManifestResourceStream(Page))
            using (var file = File.Create(Path.Combine(Folder, Page)))
                res.CopyTo(file);
        }
    }
}
