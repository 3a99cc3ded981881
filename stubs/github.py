#!/usr/bin/env python3
"""Stand-in for the GitHub servers (the REST API and the raw-content host) on 127.0.0.1.

Serves the git repositories in a folder, one repository a name (game-repo, Son-durak-Launcher);
the owner in an address is ignored. Every answer comes from git itself. Only the calls the
launcher makes are there:
  /repos/OWNER/REPO/commits?sha=&path=&per_page=   commits, newest first
  /repos/OWNER/REPO/git/trees/SHA?recursive=1      the whole tree of a commit
  /repos/OWNER/REPO/contents/PATH?ref=SHA          a file's body (the raw Accept header)
  /OWNER/REPO/SHA/PATH                             a file's body, as the raw-content host
A repository, commit or file that isn't there answers 404.

Usage: github.py PORT REPOS_FOLDER
"""
import json
import os
import subprocess
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

REPOS = None


def git(repo, *args):
    env = dict(os.environ, TZ="UTC")
    res = subprocess.run(["git", "-C", repo, *args], capture_output=True, env=env)
    if res.returncode != 0:
        raise LookupError(res.stderr.decode(errors="replace"))
    return res.stdout


def commits(repo, query):
    args = ["log", "-z", "--format=%H%x00%B%x00%cd", "--date=format-local:%Y-%m-%dT%H:%M:%SZ",
            "-n", query.get("per_page", ["30"])[0], query.get("sha", ["HEAD"])[0], "--"]
    if "path" in query:
        args.append(query["path"][0])
    fields = git(repo, *args).decode().split("\0")
    return [{"sha": sha, "commit": {"message": msg.rstrip("\n"), "committer": {"date": date}}}
            for sha, msg, date in zip(fields[0::3], fields[1::3], fields[2::3]) if sha]


def tree(repo, sha):
    entries = []
    for row in git(repo, "ls-tree", "-r", "-t", "-l", "-z", sha).decode().split("\0"):
        if not row:
            continue
        meta, path = row.split("\t", 1)
        mode, kind, obj, size = meta.split()
        entry = {"path": path, "mode": mode, "type": kind, "sha": obj}
        if kind == "blob":
            entry["size"] = int(size)
        entries.append(entry)
    return {"sha": git(repo, "rev-parse", sha + "^{tree}").decode().strip(),
            "tree": entries, "truncated": False}


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        parts = [unquote(p) for p in url.path.split("/")[1:]]
        query = parse_qs(url.query)
        try:
            if parts[0] == "repos":
                repo, rest = self.repo(parts[2]), parts[3:]
                if rest == ["commits"]:
                    return self.send(200, json.dumps(commits(repo, query)).encode())
                if rest[:2] == ["git", "trees"] and len(rest) == 3:
                    return self.send(200, json.dumps(tree(repo, rest[2])).encode())
                if rest[:1] == ["contents"] and len(rest) > 1:
                    ref = query.get("ref", ["HEAD"])[0]
                    return self.send(200, git(repo, "cat-file", "blob", ref + ":" + "/".join(rest[1:])),
                                     "application/octet-stream")
                raise LookupError(self.path)
            if len(parts) >= 4:
                repo = self.repo(parts[1])
                return self.send(200, git(repo, "cat-file", "blob", parts[2] + ":" + "/".join(parts[3:])),
                                 "application/octet-stream")
            raise LookupError(self.path)
        except (LookupError, IndexError):
            self.send(404, b'{"message":"Not Found"}')

    def repo(self, name):
        path = os.path.join(REPOS, name)
        if not name or name.startswith(".") or not os.path.isdir(path):
            raise LookupError(name)
        return path

    def send(self, status, body, kind="application/json"):
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    port, REPOS = int(sys.argv[1]), sys.argv[2]
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print("github stand-in on 127.0.0.1:%d serving %s" % (port, REPOS), flush=True)
    server.serve_forever()
