/*
 * Keeps a local game folder in step with one folder of a remote repository and keeps the
 * launcher's own files in step with another repository's release folder. CheckAsync reads recent
 * commits, and PlanAsync or InstallAsync compares the wanted file list against local files using
 * git blob hashes. InstallAsync downloads only the differing files, deletes the rest and saves a
 * state file that caches each file's hash for the next comparison. LauncherPlanAsync and
 * ApplyLauncherUpdateAsync stage and verify every launcher file before swapping any live file, and
 * undo the swap if it fails part way. All requests share one HttpClient and one serializer, both
 * set up once in the static constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SonDurakLauncher
{
    internal static partial class Updater
    {
        /// <summary>
        /// Shared by every request, so the timeout, user agent and optional bearer token set in the
        /// static constructor apply to all of them.
        /// </summary>
        static readonly HttpClient http;
        /// <summary>
        /// MaxJsonLength is raised to int.MaxValue because a recursive tree listing can be far
        /// larger than the serializer's default limit.
        /// </summary>
        static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        static Updater()
        {
            // OR-ing adds TLS 1.2 to the protocols already enabled rather than replacing them.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("SonDurakLauncher/1.0");
            // Without a token, requests go out anonymously and no Authorization header is added.
            if (!string.IsNullOrEmpty(Config.Token))
                http.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", Config.Token);
        }

        /// <summary>
        /// Builds an API URL under the fixed owner. The repository defaults to the game repository
        /// when none is given, and path is appended unescaped, so callers must escape query values
        /// themselves.
        /// </summary>
        static string Api(string path, string repo = null)
        {
            return Config.ApiRoot
                   + (repo ?? "game-repo") + path;
        }

        /// <summary>
        /// Maps failure statuses to short message strings: 401 gives "auth", 404 "repo-not-found",
        /// 403 or 429 "rate-limit", and any other non-2xx status "HTTP &lt;code&gt;". Callers and
        /// the UI can tell the cases apart only by these messages.
        /// </summary>
        static async Task<T> GetJson<T>(string url, CancellationToken ct)
        {
            using (var req = new HttpRequestMessage(HttpMethod.Get, url))
            {
                req.Headers.Accept.ParseAdd("application/vnd.github+json");
                using (var res = await http.SendAsync(req, ct).ConfigureAwait(false))
                {
                    // The body is read before the status checks, but only a success response is
                    // deserialized.
                    var body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (res.StatusCode == HttpStatusCode.Unauthorized)
                        throw new Exception("auth");
                    if (res.StatusCode == HttpStatusCode.NotFound)
                        throw new Exception("repo-not-found");
                    if (res.StatusCode == HttpStatusCode.Forbidden ||
                        res.StatusCode == (HttpStatusCode)429)
                        throw new Exception("rate-limit");
                    if (!res.IsSuccessStatusCode)
                        throw new Exception("HTTP " + (int)res.StatusCode);
                    return json.Deserialize<T>(body);
                }
            }
        }

        /// <summary>
        /// Any read or parse failure, a missing file, or a file that deserializes to null all yield
        /// an empty LocalState. A corrupt state therefore only forces a full rehash, never an
        /// exception.
        /// </summary>
        public static LocalState LoadState()
        {
            try
            {
                if (File.Exists(Config.StateFile))
                    return json.Deserialize<LocalState>(
                        File.ReadAllText(Config.StateFile, Encoding.UTF8)) ?? new LocalState();
            }
            catch { }
            return new LocalState();
        }

        /// <summary>
        /// The new state is written to a .tmp file before the old file is removed, so a crash
        /// during serialization or writing leaves the previous state intact.
        /// </summary>
        static void SaveState(LocalState s)
        {
            Directory.CreateDirectory(Config.DataDir);
            var tmp = Config.StateFile + ".tmp";
            File.WriteAllText(tmp, json.Serialize(s), Encoding.UTF8);
            if (File.Exists(Config.StateFile)) File.Delete(Config.StateFile);
            File.Move(tmp, Config.StateFile);
        }

        /// <summary>
        /// Needs both a recorded commit sha and the game's index.html on disk, so a recorded state
        /// with a deleted game folder reads as not installed.
        /// </summary>
        public static bool IsInstalled(LocalState s)
        {
            return !string.IsNullOrEmpty(s.sha)
                   && File.Exists(Path.Combine(Config.GameDir, "index.html"));
        }

        // ── son 6 commit, Son Durak/ klasörüne dokunanlar ──
        public static async Task<RemoteInfo> CheckAsync(CancellationToken ct)
        {
            // Asks for at most 6 commits on main that touched the "Son Durak" path. The query
            // value is escaped because the folder name contains a space.
            var arr = await GetJson<List<Dictionary<string, object>>>(
                Api("/commits?sha=main"
                    + "&path=" + Uri.EscapeDataString("Son Durak")
                    + "&per_page=6"), ct).ConfigureAwait(false);
            if (arr == null || arr.Count == 0) throw new Exception("no-commits");
            var info = new RemoteInfo();
            foreach (var it in arr)
            {
                var c = (Dictionary<string, object>)it["commit"];
                var committer = (Dictionary<string, object>)c["committer"];
                // Only the first line of each commit message is kept. For example, "Fix
                // map\n\nDetails" becomes "Fix map".
                var msg = ((string)c["message"]).Split('\n')[0].Trim();
                info.Log.Add(new CommitInfo
                {
                    Sha = (string)it["sha"], Message = msg,
                    Date = (string)committer["date"]
                });
            }
            // The current remote version is the first commit returned, so Sha, Message and Date
            // always describe the same entry as Log[0].
            info.Sha = info.Log[0].Sha;
            info.Message = info.Log[0].Message;
            info.Date = info.Log[0].Date;
            return info;
        }

        /// <summary>
        /// Entries in Config.Runtime ending in "/" act as folder prefixes, and all others must
        /// match exactly. "assets/" matches "assets/img/a.png", while "index.html" matches only
        /// "index.html" and not "sub/index.html".
        /// </summary>
        static bool IsRuntime(string rel)
        {
            return Config.Runtime.Any(p => p.EndsWith("/")
                ? rel.StartsWith(p, StringComparison.Ordinal)
                : rel == p);
        }

        /// <summary>
        /// Computes git's blob id, the SHA-1 of the header "blob &lt;length&gt;\0" followed by the
        /// content. It can be compared directly with the sha fields in tree listings. For an empty
        /// array, the header is "blob 0\0".
        /// </summary>
        public static string GitBlobSha(byte[] data)
        {
            using (var sha1 = SHA1.Create())
            {
                var header = Encoding.ASCII.GetBytes("blob " + data.Length + "\0");
                sha1.TransformBlock(header, 0, header.Length, null, 0);
                sha1.TransformFinalBlock(data, 0, data.Length);
                return BitConverter.ToString(sha1.Hash).Replace("-", "").ToLowerInvariant();
            }
        }

        static async Task<Dictionary<string, (string sha, long size)>>
            GetFolderAsync(string commitSha, CancellationToken ct)
        {
            var tree = await GetJson<Dictionary<string, object>>(
                Api("/git/trees/" + commitSha + "?recursive=1"), ct).ConfigureAwait(false);
            // A truncated recursive listing would omit files and make them look obsolete, so it is
            // rejected outright.
            if (tree.ContainsKey("truncated") && (bool)tree["truncated"])
                throw new Exception("tree-truncated");
            var prefix = "Son Durak/";
            var dict = new Dictionary<string, (string, long)>();
            foreach (var o in (System.Collections.IEnumerable)tree["tree"])
            {
                var e = (Dictionary<string, object>)o;
                if ((string)e["type"] != "blob") continue;
                var path = (string)e["path"];
                if (!path.StartsWith(prefix, StringComparison.Ordinal)) continue;
                // Keys are paths relative to "Son Durak/" with forward slashes. For example, "Son
                // Durak/js/app.js" becomes "js/app.js".
                dict[path.Substring(prefix.Length)] =
                    ((string)e["sha"], Convert.ToInt64(e["size"]));
            }
            return dict;
        }

        // repodaki klasörü oku, runtime listesine göre filtrele
        static async Task<Dictionary<string, (string sha, long size)>>
            GetWantedAsync(string commitSha, CancellationToken ct)
        {
            var all = await GetFolderAsync(commitSha, ct).ConfigureAwait(false);
            // Everything in the remote folder that IsRuntime does not match is left out, so it is
            // neither downloaded nor kept on disk by InstallAsync.
            var dict = all.Where(kv => IsRuntime(kv.Key))
                          .ToDictionary(kv => kv.Key, kv => kv.Value);
            if (!dict.ContainsKey("index.html"))
                throw new Exception("bad-remote");   // yarım klasör
            return dict;
        }

        // repodaki news.json (yoksa null)
        public static async Task<string> NewsJsonAsync(string commitSha,
            CancellationToken ct)
        {
            // Escapes each path segment separately so the slashes survive. For example, "Son
            // Durak/news.json" becomes "Son%20Durak/news.json".
            var rel = string.Join("/",
                "Son Durak/news.json".Split('/').Select(Uri.EscapeDataString));
            // Without a token, the file is read from the raw content host at the given commit.
            // With one, it goes through the contents endpoint, where the raw Accept header below
            // asks for the file body instead of JSON metadata.
            string url = string.IsNullOrEmpty(Config.Token)
                ? Config.RawRoot
                  + "game-repo" + "/" + commitSha + "/" + rel
                : Api("/contents/" + rel + "?ref=" + commitSha);
            using (var req = new HttpRequestMessage(HttpMethod.Get, url))
            {
                req.Headers.Accept.ParseAdd("application/vnd.github.raw");
                using (var res = await http.SendAsync(req, ct).ConfigureAwait(false))
                {
                    // A missing news.json gives null. Any other failure status throws.
                    if (res.StatusCode == HttpStatusCode.NotFound) return null;
                    res.EnsureSuccessStatusCode();
                    return Encoding.UTF8.GetString(
                        await res.Content.ReadAsByteArrayAsync().ConfigureAwait(false));
                }
            }
        }

        /// <summary>Launcher kendini de güncelleyebiliyor mu?</summary>
        public static bool SelfUpdateAllowed
        {
            get
            {
                // Setting this environment variable to exactly "1" turns self-update off.
                if (Environment.GetEnvironmentVariable("SONDURAK_NO_SELFUPDATE") == "1")
                    return false;
                // Running from any directory whose path contains a \bin\ segment also turns
                // self-update off. The match ignores case.
                return Config.AppDir.IndexOf("\\bin\\", StringComparison.OrdinalIgnoreCase) < 0;
            }
        }

        /// <summary>Repodaki release/ içindeki exe ve dll'leri listeler.</summary>
        public static async Task<(string commit, List<LauncherFile> files)>
            LauncherPlanAsync(CancellationToken ct)
        {
            // Reads the newest commit touching release/ in the launcher repository. An empty
            // history yields no commit and no files.
            var arr = await GetJson<List<Dictionary<string, object>>>(
                Api("/commits?sha=main&path=release&per_page=1",
                    "Son-durak-Launcher"), ct).ConfigureAwait(false);
            if (arr == null || arr.Count == 0)
                return (null, new List<LauncherFile>());
            var commit = (string)arr[0]["sha"];
            var tree = await GetJson<Dictionary<string, object>>(
                Api("/git/trees/" + commit + "?recursive=1",
                    "Son-durak-Launcher"), ct).ConfigureAwait(false);
            var all = new List<LauncherFile>();
            foreach (var o in (System.Collections.IEnumerable)tree["tree"])
            {
                var e = (Dictionary<string, object>)o;
                if ((string)e["type"] != "blob") continue;
                var path = (string)e["path"];
                if (!path.StartsWith("release/", StringComparison.Ordinal)) continue;
                // Skips anything nested below release/, so only top-level files such as
                // release/a.dll are listed.
                if (path.IndexOf('/', "release/".Length) >= 0) continue;   // alt klasör yok
                all.Add(new LauncherFile
                {
                    Name = path.Substring("release/".Length),
                    Sha = (string)e["sha"],
                    Size = Convert.ToInt64(e["size"])
                });
            }
            // exe yoksa kendini güncelleme kapalı (yarım paket riski yok)
            if (!all.Any(f => string.Equals(f.Name, "SonDurakLauncher.exe",
                                            StringComparison.OrdinalIgnoreCase)))
                return (commit, new List<LauncherFile>());
            // yalnız yerelden farklı olanlar
            var list = all.Where(f =>
            {
                // Files are compared against the launcher's own directory by blob hash, so only
                // missing or changed files go into the returned list.
                var lp = Path.Combine(Config.AppDir, f.Name);
                return !File.Exists(lp) ||
                       GitBlobSha(File.ReadAllBytes(lp)) != f.Sha;
            }).ToList();
            return (commit, list);
        }

        /// <summary>Dosyaları indirir, yerine koyar.</summary>
        public static async Task ApplyLauncherUpdateAsync(string commitSha,
            List<LauncherFile> files, IProgress<Progress> progress, CancellationToken ct)
        {
            // Any leftover staging folder is wiped first so that no stale file from an earlier
            // attempt can be moved into place.
            var stage = Path.Combine(Config.DataDir, "launcher-update");
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
            Directory.CreateDirectory(stage);

            // Total is the sum of the listed sizes. The per-chunk counts and the correction after
            // each file keep Done on that scale.
            var prog = new Progress { Total = files.Sum(f => f.Size), FilesTotal = files.Count };
            progress?.Report(prog);

            // önce hepsini indir ve doğrula (yarım güncellemeyi önle)
            foreach (var f in files)
            {
                long got = 0;
                prog.Current = f.Name;
                var data = await DownloadAsync(commitSha, "release/" + f.Name, f.Sha, ct,
                    "Son-durak-Launcher", n =>
                    {
                        // The lock guards Done and got because the callback may run on a different
                        // thread from this loop.
                        lock (prog) { prog.Done += n; got += n; }
                        prog.Tick(progress, false);
                    }).ConfigureAwait(false);
                // A download that does not hash to the expected blob id aborts before any live
                // file has been touched.
                if (GitBlobSha(data) != f.Sha) throw new Exception("checksum " + f.Name);
                File.WriteAllBytes(Path.Combine(stage, f.Name), data);
                // Adds whatever the callbacks did not count, so each finished file contributes
                // exactly its listed size. If 900 of 1000 bytes were reported, 100 more are added
                // here.
                lock (prog) { prog.Done += f.Size - got; prog.Files++; }
                prog.Tick(progress, true);
            }

            // yerine koy: çalışan exe silinmez, .old olarak kenara alınır
            var moved = new List<(string live, string old)>();
            try
            {
                foreach (var f in files)
                {
                    var live = Path.Combine(Config.AppDir, f.Name);
                    string old = null;
                    if (File.Exists(live))
                    {
                        // The live file is renamed rather than deleted, since Windows lets a
                        // running executable be renamed but not deleted.
                        old = live + ".old";
                        if (File.Exists(old))
                            try { File.Delete(old); }
                            catch { old = live + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".old"; }
                        File.Move(live, old);
                    }
                    // The entry is recorded before the staged file moves in, so a failure on that
                    // move is still rolled back.
                    moved.Add((live, old));
                    File.Move(Path.Combine(stage, f.Name), live);
                }
            }
            catch
            {
                // kısmi → geri al
                for (int i = moved.Count - 1; i >= 0; i--)
                {
                    var (live, old) = moved[i];
                    try
                    {
                        // For a file that did not exist before, rollback just removes whatever was
                        // placed. Otherwise the new file is removed and the .old copy is renamed
                        // back.
                        if (old == null) { if (File.Exists(live)) File.Delete(live); }
                        else if (File.Exists(old))
                        {
                            if (File.Exists(live)) File.Delete(live);
                            File.Move(old, live);
                        }
                    }
                    catch { }
                }
                // The original exception is rethrown after a best-effort rollback. Failures during
                // rollback are swallowed so every entry gets its attempt.
                throw;
            }
            try { Directory.Delete(stage, true); } catch { }
        }

        /// <summary>Başlangıçta sil: bir önceki güncellemeden kalan .old dosyaları.</summary>
        public static void CleanupOldLauncherFiles()
        {
            try
            {
                // Deletes every *.old in the launcher directory, including the suffixed names.
                // Files still locked are skipped and tried again on a later run.
                foreach (var f in Directory.GetFiles(Config.AppDir, "*.old"))
                    try { File.Delete(f); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Returns the relative paths whose local content differs from the wanted blob sha,
        /// including files that are missing. For speed, the cached hash from the state is trusted
        /// whenever the on-disk length equals the remote size. A same-length edit with a cached
        /// entry is therefore not detected.
        /// </summary>
        static List<string> ComputeTodo(Dictionary<string, (string sha, long size)> wanted,
                                        LocalState state)
        {
            var todo = new List<string>();
            foreach (var kv in wanted)
            {
                var path = LocalPath(kv.Key);
                string local = null;
                if (File.Exists(path))
                {
                    string cached;
                    if (state.files != null && state.files.TryGetValue(kv.Key, out cached) &&
                        new FileInfo(path).Length == kv.Value.size)
                        local = cached;   // tüm repoyu hashleme
                    else
                        local = GitBlobSha(File.ReadAllBytes(path));
                }
                // A missing file leaves local null, which never equals a sha, so it is always
                // queued.
                if (local != kv.Value.sha) todo.Add(kv.Key);
            }
            return todo;
        }

        /// <summary>
        /// Files and Bytes give the download count and size. Removals tells whether the last saved
        /// state lists files the new version no longer has.
        /// </summary>
        public class Plan { public int Files; public long Bytes; public bool Removals; }

        public static async Task<Plan> PlanAsync(RemoteInfo info, CancellationToken ct)
        {
            var wanted = await GetWantedAsync(info.Sha, ct).ConfigureAwait(false);
            var state = LoadState();
            var todo = ComputeTodo(wanted, state);
            return new Plan
            {
                Files = todo.Count,
                Bytes = todo.Sum(k => wanted[k].size),
                Removals = state.files != null && state.files.Keys.Any(k => !wanted.ContainsKey(k))
            };
        }

        /// <summary>
        /// Records a commit as current without downloading anything. The cached file hashes from
        /// the loaded state are kept as they were.
        /// </summary>
        public static void MarkCurrent(RemoteInfo info)
        {
            var s = LoadState();
            s.sha = info.Sha; s.message = info.Message; s.date = info.Date;
            SaveState(s);
        }

        public static async Task InstallAsync(RemoteInfo info, IProgress<Progress> progress,
                                              CancellationToken ct)
        {
            var wanted = await GetWantedAsync(info.Sha, ct).ConfigureAwait(false);
            var state = LoadState();
            Directory.CreateDirectory(Config.GameDir);

            var todo = ComputeTodo(wanted, state);

            var prog = new Progress { Total = todo.Sum(k => wanted[k].size), FilesTotal = todo.Count };
            progress?.Report(prog);

            // At most four downloads run at once. Waiting on the semaphore honours cancellation,
            // and any failed task makes WhenAll throw after the others finish.
            var gate = new SemaphoreSlim(4);
            await Task.WhenAll(todo.Select(async rel =>
            {
                await gate.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    var (sha, size) = wanted[rel];
                    long got = 0;
                    // Current is shared by all workers, so it shows whichever file started most
                    // recently.
                    lock (prog) prog.Current = rel;
                    var data = await DownloadAsync(info.Sha, rel, sha, ct, null, n =>
                    {
                        lock (prog) { prog.Done += n; got += n; }
                        prog.Tick(progress, false);
                    }).ConfigureAwait(false);
                    if (GitBlobSha(data) != sha)
                        throw new Exception("checksum " + rel);
                    var dest = LocalPath(rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    var part = dest + ".part";
                    // The file is written to a .part file first and then moved over the
                    // destination, so an interrupted write never leaves a half-written file under
                    // the real name.
                    File.WriteAllBytes(part, data);
                    if (File.Exists(dest)) File.Delete(dest);
                    File.Move(part, dest);
                    lock (prog) { prog.Done += size - got; prog.Files++; }
                    prog.Tick(progress, true);
                }
                finally { gate.Release(); }
            })).ConfigureAwait(false);

            // Yeni klasörde olmayan eski dosyaları sil
            foreach (var f in Directory.GetFiles(Config.GameDir, "*", SearchOption.AllDirectories))
            {
                // Assumes Config.GameDir has no trailing separator, so skipping its length plus
                // one gives the relative path. It is then normalized to forward slashes to match
                // the keys in wanted.
                var rel = f.Substring(Config.GameDir.Length + 1).Replace('\\', '/');
                // This also removes files outside the runtime list and any leftover .part files.
                // Delete failures are ignored.
                if (!wanted.ContainsKey(rel))
                    try { File.Delete(f); } catch { }
            }
            // boş klasörleri temizle
            foreach (var d in Directory.GetDirectories(Config.GameDir, "*", SearchOption.AllDirectories)
                                       .OrderByDescending(d => d.Length))
            {
                // Ordering by path length from longest to shortest handles child folders before
                // their parents, so a chain of empty folders is removed in a single pass.
                if (!Directory.EnumerateFileSystemEntries(d).Any())
                    try { Directory.Delete(d); } catch { }
            }

            // The state is replaced completely. Its file map becomes exactly the wanted set, and
            // the next ComputeTodo uses it as the hash cache.
            SaveState(new LocalState
            {
                sha = info.Sha, message = info.Message, date = info.Date,
                files = wanted.ToDictionary(k => k.Key, k => k.Value.sha)
            });
        }

        /// <summary>
        /// Turns a repository-relative path with forward slashes into a path under the game
        /// directory.
        /// </summary>
        static string LocalPath(string rel)
        {
            return Path.Combine(Config.GameDir, rel.Replace('/', Path.DirectorySeparatorChar));
        }
    }
}
