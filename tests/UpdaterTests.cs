/*
 * Checks the game updater and the self-update end to end. A local git server serves the
 * repositories, and the tests read the launcher's state and progress messages. One test calls
 * Updater directly in this process and points Config at the server through environment variables.
 * The self-update tests give the launcher its own copy of the exe, so that swapping it leaves the
 * built exe alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SonDurakLauncher.Tests
{
    public class UpdaterTests
    {
        /// <summary>
        /// Matches the raw output line by substring, without parsing its JSON.
        /// </summary>
        static bool Progress(string line) { return line.Contains("\"type\":\"progress\""); }

        static object PlannedFiles(Dictionary<string, object> state)
        {
            return ((Dictionary<string, object>)state["plan"])["files"];
        }

        [Fact]
        public void CheckInstallUpdateAndQuietAdoption()
        {
            using (var gh = new GitHub())
            {
                gh.Commit("game-repo", GitHub.Game);
                using (var l = new Launcher(Paths.NewDir(), gh.Port))
                {
                    l.Command(new { cmd = "ready" });
                    var state = l.State("notInstalled");
                    // Five of Game's six files fall under Config.Runtime; README.md does not.
                    Assert.Equal(5, PlannedFiles(state));
                    Assert.Equal("1.0", state["latestVersion"]);   // news.json cached before the install
                    l.Command(new { cmd = "install" });
                    // Until returns every line up to ready, and among them a progress report must
                    // show all five files done.
                    Assert.Contains(l.Until(line => line.Contains("\"status\":\"ready\"")),
                        line => Progress(line) && line.Contains("\"files\":5,\"filesTotal\":5"));
                    Assert.Equal("start()", File.ReadAllText(Path.Combine(l.GameDir, "js", "app.js")));

                    // One change and one deletion: the plan counts one file to fetch, and the
                    // deletion leaves js/lib empty, so the folder goes too.
                    gh.Commit("game-repo", ("Son Durak/js/app.js", "start(2)"), ("Son Durak/js/lib/old.js", null));
                    l.Command(new { cmd = "check" });
                    Assert.Equal(1, PlannedFiles(l.State("update")));
                    l.Command(new { cmd = "update" });
                    l.State("ready");
                    Assert.Equal("start(2)", File.ReadAllText(Path.Combine(l.GameDir, "js", "app.js")));
                    Assert.False(Directory.Exists(Path.Combine(l.GameDir, "js", "lib")));

                    // Nothing that the game runs on has changed: the commit is taken without a download.
                    var sha = gh.Commit("game-repo", ("Son Durak/README.md", "still not shipped"));
                    l.Command(new { cmd = "check" });
                    // A download would post progress lines, so seeing none before ready shows that
                    // nothing was fetched.
                    Assert.DoesNotContain(l.Until(line => line.Contains("\"status\":\"ready\"")), Progress);
                    // The state file records the new commit even though no file changed.
                    Assert.Contains(sha, File.ReadAllText(Path.Combine(l.Home, "SonDurakLauncher", "state.json")));

                    // With the server gone, a check cannot connect, and the installed game stays
                    // ready but marked offline.
                    gh.Dispose();
                    l.Command(new { cmd = "check" });
                    Assert.True((bool)l.State("ready")["offline"]);
                }
            }
        }

        [Fact]
        public void MissingRepoIsAnErrorAndUnreachableServerOffline()
        {
            using (var gh = new GitHub())
            using (var l = new Launcher(Paths.NewDir(), gh.Port))
            {
                // No game-repo was ever committed, so the server answers but finds no repository:
                // that is an error, not offline.
                l.Command(new { cmd = "ready" });
                var state = l.State("offlineNoGame");
                Assert.Equal("repo-not-found", state["error"]);
                Assert.False((bool)state["offline"]);
                gh.Dispose();
                // Once the server is down the error clears and offline is set instead.
                l.Command(new { cmd = "check" });
                state = l.State("offlineNoGame");
                Assert.Null(state["error"]);
                Assert.True((bool)state["offline"]);
            }
        }

        [Fact]
        public async Task FilesOutsideRuntimeAreNeitherPlannedNorKept()
        {
            using (var gh = new GitHub())
            {
                gh.Commit("game-repo", ("Son Durak/index.html", "<html/>"), ("Son Durak/js/app.js", "x"),
                    ("Son Durak/README.md", "no"), ("Son Durak/css/site.css", "no"));
                // These variables stay set for later tests in this process; the assembly turns off
                // parallel runs, so no test reads them halfway.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Paths.NewDir());
                Environment.SetEnvironmentVariable("SONDURAK_API_ROOT", "http://127.0.0.1:" + gh.Port + "/repos/example-user/");
                Environment.SetEnvironmentVariable("SONDURAK_RAW_ROOT", "http://127.0.0.1:" + gh.Port + "/example-user/");
                var info = await Updater.CheckAsync(CancellationToken.None);
                // Only index.html and js/app.js fall under Config.Runtime; README.md and
                // css/site.css are outside it.
                Assert.Equal(2, (await Updater.PlanAsync(info, CancellationToken.None)).Files);
                Directory.CreateDirectory(Config.GameDir);
                // A file no commit has is not in Runtime, so the install removes it.
                File.WriteAllText(Path.Combine(Config.GameDir, "notes.txt"), "left by hand");
                await Updater.InstallAsync(info, null, CancellationToken.None);
                // Cutting each path at GameDir.Length + 1 drops the folder and its separator,
                // leaving paths like "js/app.js".
                Assert.Equal(new[] { "index.html", "js/app.js" }, Directory
                    .GetFiles(Config.GameDir, "*", SearchOption.AllDirectories)
                    .Select(f => f.Substring(Config.GameDir.Length + 1)).OrderBy(f => f));
            }
        }

        [Fact]
        public void SelfUpdateSwapsTheExeAndRestarts()
        {
            var app = Paths.NewDir();
            var exe = Path.Combine(app, "SonDurakLauncher.exe");
            File.Copy(Paths.Exe, exe);
            using (var gh = new GitHub())
            {
                // Sixteen trailing zero bytes make the release differ from the running exe, which
                // is enough to start a self-update.
                var release = Release(gh, File.ReadAllBytes(Paths.Exe).Concat(new byte[16]).ToArray());
                using (var l = new Launcher(Paths.NewDir(), gh.Port, exe))
                {
                    l.Command(new { cmd = "ready" });
                    l.State("selfUpdate");
                    // The restarted launcher writes to the same pipe and navigates its page again
                    // before it can take commands.
                    l.Navigate(Launcher.Page);   // the restarted launcher
                    l.Command(new { cmd = "ready" });
                    Assert.True((bool)l.State("offlineNoGame")["launcherUpdated"]);
                    // The exe now holds the release bytes, and no *.old file is left behind.
                    Assert.Equal(release, File.ReadAllBytes(exe));
                    Assert.Empty(Directory.GetFiles(app, "*.old"));
                }
            }
        }

        [Fact]
        public void SelfUpdateRollsBackAFailedSwap()
        {
            var app = Paths.NewDir();
            var exe = Path.Combine(app, "SonDurakLauncher.exe");
            File.Copy(Paths.Exe, exe);
            // A folder named zz.dll sits where the release's zz.dll would be moved, so the swap
            // fails partway.
            Directory.CreateDirectory(Path.Combine(app, "zz.dll"));   // a file can't be moved over it
            using (var gh = new GitHub())
            {
                gh.Commit("game-repo", GitHub.Game);
                Release(gh, File.ReadAllBytes(Paths.Exe).Concat(new byte[16]).ToArray());
                gh.Commit("Son-durak-Launcher", ("release/zz.dll", "dll"));
                using (var l = new Launcher(Paths.NewDir(), gh.Port, exe))
                {
                    l.Command(new { cmd = "ready" });
                    // The launcher carries on with the game check, and the exe is back to its old
                    // bytes with no *.old file left.
                    Assert.Equal("launcher-update", l.State("notInstalled")["error"]);
                    Assert.Equal(File.ReadAllBytes(Paths.Exe), File.ReadAllBytes(exe));
                    Assert.Empty(Directory.GetFiles(app, "*.old"));
                }
            }
        }

        // Commits an exe into the launcher repository's release/ folder.
        static byte[] Release(GitHub gh, byte[] exe)
        {
            // Writes straight into the work tree, so the Commit call with no files still picks the
            // exe up through "git add -A".
            var release = Path.Combine(gh.Dir("Son-durak-Launcher"), "release");
            Directory.CreateDirectory(release);
            File.WriteAllBytes(Path.Combine(release, "SonDurakLauncher.exe"), exe);
            gh.Commit("Son-durak-Launcher");
            return exe;
        }
    }
}
