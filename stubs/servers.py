#!/usr/bin/env python3
"""Stand-in for the update server, the install-count server and the review and idea pages.

Answers on 127.0.0.1 (port 8787, or the first argument):
  GET  /updates/<platform>/manifest.json  a manifest naming a newer build, 99.0,
                                          and its packages, one per packaging format
  GET  /updates/<platform>/<file>         the package itself: a few bytes, signed by no one
  POST /api/v1/installs                   the install count's daily beat: 204
  POST /api/v1/reviews                    a review: 201 (409 for an installation heard before)
  GET  /studio/review, /studio/ideas, /coffee   a small page saying what was asked
Point the app at it with TORVETRA_SERVER=http://127.0.0.1:8787. Each request is logged to stderr.
"""
import hashlib, json, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

args = sys.argv[1:]
VERSION = "99.0.0.1"
PORT = int(args[0]) if args else 8787
PACKAGE = b"TorveTra stand-in package\n"
FORMATS = {"deb": "torvetra_{v}_amd64.deb", "rpm-fedora": "torvetra-{v}.x86_64.rpm",
           "rpm-opensuse": "torvetra-{v}.suse.x86_64.rpm", "arch": "torvetra-{v}-x86_64.pkg.tar.zst"}
reviewed = set()


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body=b"", kind="application/json"):
        self.send_response(status)
        if status != 204:
            self.send_header("Content-Type", kind)
            self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if status != 204:
            self.wfile.write(body)

    def do_GET(self):
        path = urlsplit(self.path).path
        parts = path.strip("/").split("/")
        if len(parts) == 3 and parts[0] == "updates":
            folder = f"http://{self.headers['Host']}/updates/{parts[1]}/"
            short = ".".join(VERSION.split(".")[:2])
            if parts[2] == "manifest.json":
                manifest = {
                    "version": VERSION, "displayVersion": short, "critical": False,
                    "notes": f"http://{self.headers['Host']}/studio/whats-new",
                    "download": f"http://{self.headers['Host']}/studio/download",
                    "packages": [{"format": f, "file": n.format(v=short), "address": folder + n.format(v=short),
                                  "sha256": hashlib.sha256(PACKAGE).hexdigest(), "signature": ""}
                                 for f, n in FORMATS.items()],
                }
                return self.answer(200, json.dumps(manifest, indent=2).encode())
            return self.answer(200, PACKAGE, "application/octet-stream")
        if path in ("/studio/review", "/studio/ideas", "/coffee", "/studio/whats-new", "/studio/download"):
            return self.answer(200, f"<p>Stand-in page: {self.path}</p>".encode(), "text/html")
        self.answer(404, b'{"error":"not found"}')

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        sent = json.loads(body or b"{}")
        path = urlsplit(self.path).path
        if path == "/api/v1/installs":
            return self.answer(204)
        if path == "/api/v1/reviews":
            if sent.get("id") in reviewed:
                return self.answer(409, b'{"error":"already reviewed"}')
            reviewed.add(sent.get("id"))
            return self.answer(201, b'{"ok":true}')
        self.answer(404, b'{"error":"not found"}')

    def log_message(self, format, *values):
        sys.stderr.write("servers.py: " + (format % values) + "\n")


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
