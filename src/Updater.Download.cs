/*
 * The other half of Updater: the records that a check, an install and a self-update pass around,
 * the progress they report, and the download of one file at a commit. A download reads its body in
 * chunks so that the progress moves while a large file arrives; the callers verify what it returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SonDurakLauncher
{
    // The newest commit touching the game folder, and the few before it in Log.
    class RemoteInfo
    {
        public string Sha, Message, Date;
        public List<CommitInfo> Log = new List<CommitInfo>();
    }

    class CommitInfo { public string Sha, Message, Date; }

    // What is installed, saved as it is in the state file: the commit, and each file's blob sha
    // by its path relative to the game folder.
    class LocalState
    {
        public string sha, message, date;
        public Dictionary<string, string> files;
    }

    // One file of the launcher repository's release/ folder.
    class LauncherFile
    {
        public string Name, Sha;
        public long Size;
    }

    class Progress
    {
        public long Total, Done;
        public int Files, FilesTotal;
        public string Current;
        DateTime last;

        // Reports a copy, so the receiver sees one moment's numbers; unforced reports come at
        // most every 100 ms.
        public void Tick(IProgress<Progress> progress, bool force)
        {
            if (progress == null) return;
            Progress copy;
            lock (this)
            {
                var now = DateTime.UtcNow;
                if (!force && now - last < TimeSpan.FromMilliseconds(100)) return;
                last = now;
                copy = (Progress)MemberwiseClone();
            }
            progress.Report(copy);
        }
    }

    internal static partial class Updater
    {
        /// <summary>
        /// Fetches a file at a commit. Without a repo, path is relative to the game repository's
        /// "Son Durak/" folder; with one, it is the full path in that repository. Each chunk's byte
        /// count goes to onChunk, and a failure status throws.
        /// </summary>
        static async Task<byte[]> DownloadAsync(string commitSha, string path, string sha,
            CancellationToken ct, string repo, Action<int> onChunk)
        {
            var rel = string.Join("/",
                ((repo == null ? "Son Durak/" : "") + path).Split('/').Select(Uri.EscapeDataString));
            // The same two ways as NewsJsonAsync: the raw content host without a token, the
            // contents endpoint with one.
            string url = string.IsNullOrEmpty(Config.Token)
                ? Config.RawRoot + (repo ?? "game-repo") + "/" + commitSha + "/" + rel
                : Api("/contents/" + rel + "?ref=" + commitSha, repo);
            using (var req = new HttpRequestMessage(HttpMethod.Get, url))
            {
                req.Headers.Accept.ParseAdd("application/vnd.github.raw");
                using (var res = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct)
                                           .ConfigureAwait(false))
                {
                    res.EnsureSuccessStatusCode();
                    using (var body = await res.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var data = new MemoryStream())
                    {
                        var buf = new byte[64 * 1024];
                        int n;
                        while ((n = await body.ReadAsync(buf, 0, buf.Length, ct).ConfigureAwait(false)) > 0)
                        {
                            data.Write(buf, 0, n);
                            onChunk?.Invoke(n);
                        }
                        return data.ToArray();
                    }
                }
            }
        }
    }
}
