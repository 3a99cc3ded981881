// Runs the GitHub stand-in and the built launcher as processes of their own, started the way the
// README starts them, and reads the launcher's output lines.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SonDurakLauncher.Tests
{
    static class Paths
    {
        public static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SonDurakLauncher.exe");
        /// <summary>
        /// Searched for by walking up from the test's base folder.
        /// </summary>
        public static readonly string Stubs = FindStubs(AppDomain.CurrentDomain.BaseDirectory);

        static string FindStubs(string dir)
        {
            var stubs = Path.Combine(dir, "stubs");
            // TrimEnd matters because BaseDirectory ends in a separator, so GetDirectoryName would
            // otherwise stay on the same folder. Past the root, GetDirectoryName gives null and
            // Path.Combine throws.
            return Directory.Exists(stubs) ? stubs : FindStubs(Path.GetDirectoryName(dir.TrimEnd('/')));
        }

        public static string NewDir()
        {
            // A fresh 32-digit folder per call, so launchers and repositories never share data.
            var dir = Path.Combine(Path.GetTempPath(), "sondurak-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Run(string dir, string file, string args)
        {
            var p = Process.Start(new ProcessStartInfo(file, args)
            { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true });
            // Reads all output before waiting, since a process blocked on a full pipe would never
            // exit.
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, file + " " + args);
            // Trimmed so that, for example, "git rev-parse HEAD" returns the bare sha.
            return output.Trim();
        }
    }

    sealed class GitHub : IDisposable
    {
        public readonly string Repos = Paths.NewDir();
        public readonly int Port;
        readonly Process server;

        public GitHub()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the OS pick a free port. The listener stops at once so the server can
            // bind that port.
            l.Start(); Port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            server = Process.Start(new ProcessStartInfo("python3",
                "\"" + Path.Combine(Paths.Stubs, "github.py") + "\" " + Port + " \"" + Repos + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the server's first line, so no request goes out before it listens.
            server.StandardOutput.ReadLine();   // said once it listens
        }

        // Writes the files (null content deletes one) into the repository, made on first use, and
        // commits them on main; returns the commit's sha.
        public string Commit(string repo, params (string path, string content)[] files)
        {
            var dir = Dir(repo);
            foreach (var (path, content) in files)
            {
                var file = Path.Combine(dir, path);
                if (content == null) { File.Delete(file); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, content);
            }
            // "-A" stages deletions too, so a null content removes the file from the commit.
            Paths.Run(dir, "git", "add -A");
            // The identity comes on the command line, so no git configuration is needed.
            // --allow-empty still yields a new sha when nothing changed.
            Paths.Run(dir, "git", "-c user.name=t -c user.email=t@t commit -q --allow-empty -m change");
            return Paths.Run(dir, "git", "rev-parse HEAD");
        }

        // The repository's work tree, made on first use.
        public string Dir(string repo)
        {
            var dir = Path.Combine(Repos, repo);
            // Run in Repos, so the repository folder takes the repo's name.
            if (!Directory.Exists(dir)) Paths.Run(Repos, "git", "init -q -b main " + repo);
            return dir;
        }

        /// <summary>
        /// Five of these fall under Config.Runtime; README.md does not, and js/lib/old.js exists so
        /// that a later deletion can empty a folder.
        /// </summary>
        public static readonly (string, string)[] Game =
        {
            ("Son Durak/index.html", "<html>game</html>"),
            ("Son Durak/news.json", "{\"notes\":[{\"version\":\"1.0\",\"text\":\"first\"}]}"),
            ("Son Durak/js/app.js", "start()"),
            ("Son Durak/js/lib/old.js", "old()"),
            ("Son Durak/assets/anomalies.json", "[\"fog\"]"),
            ("Son Durak/README.md", "not shipped"),
        };

        // A launcher that has just installed Game, its state at ready.
        public Launcher Installed()
        {
            Commit("game-repo", Game);
            var l = new Launcher(Paths.NewDir(), Port);
            // "ready" makes the launcher check first; "install" is sent only once that check has
            // reported notInstalled.
            l.Command(new { cmd = "ready" });
            l.State("notInstalled");
            l.Command(new { cmd = "install" });
            l.State("ready");
            return l;
        }

        // Stops or resumes the server, so that requests wait in between.
        public void Pause(bool pause) { Paths.Run(Repos, "kill", (pause ? "-STOP " : "-CONT ") + server.Id); }

        public void Dispose()
        {
            // Failures are swallowed, because a test may have disposed the server already and
            // killing an exited process throws.
            try { server.Kill(); server.WaitForExit(); } catch { }
        }
    }

    // One launcher run under mono, on its own data folder.
    sealed class Launcher : IDisposable
    {
        /// <summary>
        /// Page is the host in Ui.Url. Each window's output lines start with its host.
        /// </summary>
        public const string Page = "launcher.sondurak", Game = "sondurak.game";
        static readonly JavaScriptSerializer json = new JavaScriptSerializer();
        public readonly string Home;
        readonly Process p;
        /// <summary>
        /// Filled from the process's output event and drained by Until.
        /// </summary>
        readonly BlockingCollection<string> lines = new BlockingCollection<string>();

        public Launcher(string home, int port, string exe = null, string args = "")
        {
            Home = home;
            var psi = new ProcessStartInfo("mono", "\"" + (exe ?? Paths.Exe) + "\" " + args)
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            // Under mono, LocalApplicationData follows XDG_DATA_HOME, so Config.DataDir becomes
            // Home/SonDurakLauncher, which GameDir below relies on.
            psi.EnvironmentVariables["XDG_DATA_HOME"] = home;
            psi.EnvironmentVariables["SONDURAK_TEST_OFFSCREEN"] = "1";
            // Both roots keep the default paths' shape, so requests reach the local server under
            // the same repository names.
            psi.EnvironmentVariables["SONDURAK_API_ROOT"] = "http://127.0.0.1:" + port + "/repos/example-user/";
            psi.EnvironmentVariables["SONDURAK_RAW_ROOT"] = "http://127.0.0.1:" + port + "/example-user/";
            // Puts the stubs folder first, so a program the launcher starts by name is looked up
            // there before the rest of PATH.
            psi.EnvironmentVariables["PATH"] = Paths.Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            p = Process.Start(psi);
            // A restarted launcher writes to the same pipe, which ends once every writer has gone.
            p.OutputDataReceived += (o, e) => { if (e.Data != null) lines.Add(e.Data); else lines.CompleteAdding(); };
            p.BeginOutputReadLine();
            // The browser control drops input lines for a host it has not mapped yet, so commands
            // sent before this navigation would be lost.
            Navigate(Page);   // the page is there to take commands
        }

        public string GameDir { get { return Path.Combine(Home, "SonDurakLauncher", "game"); } }

        public void Send(string host, string verb, string arg)
        {
            // Same shape the browser control reads: "<host> <verb> <arg>".
            p.StandardInput.WriteLine(host + " " + verb + " " + arg);
            p.StandardInput.Flush();
        }

        public void Command(object cmd) { Send(Page, "message", json.Serialize(cmd)); }

        // Reads lines up to the first that matches, and returns the lines read.
        public List<string> Until(Func<string, bool> match)
        {
            var read = new List<string>();
            string line;
            do
            {
                // Each line gets 60 seconds. Once the output has ended and the buffer is empty,
                // TryTake fails at once, and the message lists what was read.
                Assert.True(lines.TryTake(out line, TimeSpan.FromSeconds(60)), "no line matched; read:\n" + string.Join("\n", read));
                read.Add(line);
            } while (!match(line));
            return read;
        }

        // The next message posted to a window that matches.
        public Dictionary<string, object> Post(string host, Func<Dictionary<string, object>, bool> match)
        {
            var prefix = host + " post ";
            // Lines whose JSON is not an object are skipped, as are objects that fail match. The
            // winning line is parsed again to return it.
            var line = Until(l => l.StartsWith(prefix) && json.DeserializeObject(l.Substring(prefix.Length))
                is Dictionary<string, object> m && match(m)).Last();
            return json.Deserialize<Dictionary<string, object>>(line.Substring(prefix.Length));
        }

        public Dictionary<string, object> State(string status)
        {
            // Skips state messages with other statuses, such as "checking" on the way to "ready".
            return Post(Page, m => (string)m["type"] == "state" && (string)m["status"] == status);
        }

        public string Navigate(string host)
        {
            return Until(l => l.StartsWith(host + " navigate ")).Last().Substring(host.Length + 10);
        }

        public void Dispose()
        {
            // An open game would keep the launcher from closing.
            try { Send(Game, "message", "\"quit\""); Command(new { cmd = "close" }); p.StandardInput.Close(); } catch { }
            // The output ends only after every process writing to it has exited; after 10 seconds
            // the launcher is killed.
            if (!System.Threading.SpinWait.SpinUntil(() => lines.IsAddingCompleted, TimeSpan.FromSeconds(10)))
                try { p.Kill(); } catch { }
        }
    }
}
