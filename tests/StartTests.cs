/*
 * Tests two start-up paths. A launcher started with --updated reports launcherUpdated and clears
 * the *.old files beside its exe. Ui.Prepare replaces an older page in Ui.Folder with the one
 * carried in the exe.
 */
using System;
using System.IO;
using Xunit;

namespace SonDurakLauncher.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartAfterSelfUpdateReportsItAndRemovesOldFiles()
        {
            // A private copy of the exe makes the launcher's AppDir this temp folder, so the
            // cleanup can only touch files made here.
            var app = Paths.NewDir();
            var exe = Path.Combine(app, "SonDurakLauncher.exe");
            File.Copy(Paths.Exe, exe);
            File.WriteAllText(exe + ".old", "old");
            File.WriteAllText(Path.Combine(app, "a.dll.0badf00d.old"), "old");
            using (var gh = new GitHub())
            using (var l = new Launcher(Paths.NewDir(), gh.Port, exe, "--updated"))
            {
                l.Command(new { cmd = "ready" });
                // No game repository was committed, so the check ends in offlineNoGame, and the
                // flag still comes through.
                Assert.True((bool)l.State("offlineNoGame")["launcherUpdated"]);
                Assert.Empty(Directory.GetFiles(app, "*.old"));
            }
        }

        [Fact]
        public void PrepareWritesThePageThatUrlNames()
        {
            // Config.DataDir and Ui.Folder are computed on every read, so under mono setting
            // XDG_DATA_HOME here moves them under a fresh folder for this process.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Paths.NewDir());
            // Builds the file path from the page's URL: the path "/index.html" becomes
            // "index.html" under Ui.Folder.
            var page = Path.Combine(Ui.Folder, new Uri(Ui.Url).AbsolutePath.TrimStart('/'));
            Directory.CreateDirectory(Ui.Folder);
            File.WriteAllText(page, "an older launcher's page");
            Ui.Prepare();
            // The old text has no webview script, so finding postMessage shows the page was
            // overwritten.
            Assert.Contains("window.chrome.webview.postMessage", File.ReadAllText(page));
        }
    }
}
