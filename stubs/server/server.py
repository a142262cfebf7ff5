#!/usr/bin/env python3
"""Local stand-in for EvneVia's licence server and store server (testing only).

- The licence part ALWAYS refuses: POST /redeem answers 400 {"error": "invalid"}.
  It holds no key, signs nothing and never returns anything a client could accept.
- The store part builds a catalogue from a local folder of wallpapers, but it has
  no signing key, so it CANNOT sign the catalogue: the signature part it sends is
  64 zero bytes, which is not a valid signature. The app therefore refuses the
  catalogue it serves (Licence.VerifySignedPayload fails), by design.

Usage: python3 stubs/server/server.py --port 8787 --wallpapers <folder>
Binds 127.0.0.1 only, logs one line per request to stderr, runs until killed
(SIGTERM or SIGINT stop it cleanly).

Endpoints:
  POST /redeem                  -> 400 {"error": "invalid"}, always
  GET  /store/catalog           -> text/plain "base64url(json).base64url(64 zero bytes)"
  GET  /store/file/<id>/<name>  -> the file; name is index.html, preview.jpg or
                                   wallpaper.json, id matches ^[a-z0-9-]{2,40}$
  anything else                 -> 404 {"error": "not_found"}

Catalogue entries: every subfolder of the wallpapers folder that holds index.html
and whose name matches the id pattern (others are skipped, since the app would drop
them). name, description, free (and accent, mood, category when present) come from
its wallpaper.json. A missing preview.jpg or wallpaper.json is hashed as empty
bytes; /store/file answers 404 for it.
"""

import argparse
import base64
import hashlib
import json
import os
import re
import signal
import sys
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

ID_RE = re.compile(r"^[a-z0-9-]{2,40}$")
FILE_TYPES = {
    "index.html": "text/html; charset=utf-8",
    "preview.jpg": "image/jpeg",
    "wallpaper.json": "application/json",
}
FILE_RE = re.compile(r"^/store/file/([^/]+)/([^/]+)$")
MAX_BODY = 64 * 1024
NOT_A_SIGNATURE = bytes(64)  # no key here; this never verifies

WALLPAPERS = "."


def log(msg):
    sys.stderr.write("%s %s\n" % (time.strftime("%Y-%m-%d %H:%M:%S"), msg))
    sys.stderr.flush()


def b64url(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode("ascii")


def sha256_file(path):
    try:
        with open(path, "rb") as f:
            data = f.read()
    except FileNotFoundError:
        data = b""
    return hashlib.sha256(data).hexdigest()


def build_catalog():
    entries = []
    for wid in sorted(os.listdir(WALLPAPERS)):
        folder = os.path.join(WALLPAPERS, wid)
        if not os.path.isfile(os.path.join(folder, "index.html")):
            continue
        if not ID_RE.match(wid):
            log("catalog: skipping %r (not a valid id)" % wid)
            continue
        meta = {}
        try:
            with open(os.path.join(folder, "wallpaper.json"), "rb") as f:
                meta = json.loads(f.read().decode("utf-8-sig"))
            if not isinstance(meta, dict):
                meta = {}
        except FileNotFoundError:
            pass
        except (ValueError, OSError) as e:
            log("catalog: %s/wallpaper.json unreadable: %s" % (wid, e))

        def text(key, default=None):
            v = meta.get(key)
            return v if isinstance(v, str) else default

        entries.append({
            "id": wid,
            "name": text("name") or wid,
            "description": text("description", ""),
            "accent": text("accent"),
            "free": meta.get("free") is True,
            "mood": text("mood"),
            "category": text("category"),
            "files": {n: sha256_file(os.path.join(folder, n)) for n in FILE_TYPES},
        })
    payload = {"kind": "catalog", "v": 1, "issued": int(time.time()), "wallpapers": entries}
    body = json.dumps(payload, ensure_ascii=False, separators=(",", ":")).encode("utf-8")
    return b64url(body) + "." + b64url(NOT_A_SIGNATURE)


class Handler(BaseHTTPRequestHandler):
    server_version = "EvneViaStub/1"

    def log_message(self, fmt, *args):  # used by http.server for its own errors
        log("%s %s" % (self.client_address[0], fmt % args))

    def send(self, status, body, ctype):
        self.send_response_only(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.send_header("Connection", "close")
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)
        log('%s "%s" %d %d' % (self.client_address[0], self.requestline, status, len(body)))

    def send_error(self, code, message=None, explain=None):  # malformed requests, unknown methods
        self.close_connection = True
        self.send_json(code, {"error": "bad_request" if code < 500 else "not_supported"})

    def send_json(self, status, obj):
        self.send(status, json.dumps(obj).encode("utf-8"), "application/json")

    def drain_body(self):
        """Read and discard the request body (plain or chunked) so closing does not reset it."""
        self.close_connection = True
        if "chunked" in self.headers.get("Transfer-Encoding", "").lower():
            total = 0
            while total <= MAX_BODY:
                line = self.rfile.readline(1024)
                try:
                    size = int(line.split(b";")[0].strip() or b"x", 16)
                except ValueError:
                    return
                if size == 0:
                    while self.rfile.readline(1024).strip():  # trailers
                        pass
                    return
                total += size
                if total > MAX_BODY:
                    return
                self.rfile.read(size + 2)
            return
        try:
            n = int(self.headers.get("Content-Length", "0"))
        except ValueError:
            return
        if 0 < n <= MAX_BODY:
            self.rfile.read(n)

    def do_GET(self):
        path = urlsplit(self.path).path
        if path == "/store/catalog":
            try:
                token = build_catalog()
            except OSError as e:
                log("catalog: %s" % e)
                return self.send_json(500, {"error": "server"})
            return self.send(200, token.encode("ascii"), "text/plain; charset=utf-8")
        m = FILE_RE.match(path)
        if m and ID_RE.match(m.group(1)) and m.group(2) in FILE_TYPES:
            full = os.path.join(WALLPAPERS, m.group(1), m.group(2))
            if os.path.isfile(full):
                try:
                    with open(full, "rb") as f:
                        return self.send(200, f.read(), FILE_TYPES[m.group(2)])
                except OSError as e:
                    log("file: %s" % e)
        self.send_json(404, {"error": "not_found"})

    do_HEAD = do_GET

    def do_POST(self):
        self.drain_body()
        if urlsplit(self.path).path == "/redeem":
            # Always refuse. This stand-in must never grant a licence.
            return self.send_json(400, {"error": "invalid"})
        self.send_json(404, {"error": "not_found"})

    def other(self):
        self.drain_body()
        self.send_json(404, {"error": "not_found"})

    do_PUT = do_DELETE = do_PATCH = do_OPTIONS = other


def main():
    global WALLPAPERS
    ap = argparse.ArgumentParser(description="Stand-in licence/store server (refuses licences, cannot sign).")
    ap.add_argument("--port", type=int, default=8787)
    ap.add_argument("--wallpapers", required=True, help="folder of wallpaper subfolders")
    args = ap.parse_args()
    if not os.path.isdir(args.wallpapers):
        ap.error("not a folder: %s" % args.wallpapers)
    WALLPAPERS = os.path.abspath(args.wallpapers)

    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.daemon_threads = True

    def stop(signum, frame):
        raise KeyboardInterrupt

    signal.signal(signal.SIGTERM, stop)
    signal.signal(signal.SIGINT, stop)
    log("listening on http://127.0.0.1:%d, wallpapers %s" % (server.server_address[1], WALLPAPERS))
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()
        log("stopped")


if __name__ == "__main__":
    main()
