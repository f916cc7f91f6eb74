"""Stand-in for the self-hosted sync relay, written from RelayWindowsSyncTransport's calls.

It serves one opaque vault object per namespace at <prefix>/namespaces/<namespace>/vault, kept in
memory. Each request carries "Authorization: PassaryRelay <capability>" and
"Passary-Relay-Version: 1"; the first capability seen for a namespace is the one it keeps. A PUT is
conditional ("If-None-Match: *" to create, "If-Match: <ETag>" to replace) and a stale version is
refused with 412. It listens on a free port of 127.0.0.1 and prints that port.
"""

import hashlib
import re
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from threading import Lock

OBJECT_PATH = re.compile(r"^(?:/[^?#]*)?/namespaces/([A-Za-z0-9_-]{22,128})/vault$")
CAPABILITY = re.compile(r"^PassaryRelay ([A-Za-z0-9_-]{43,128})$")

capabilities = {}
objects = {}
lock = Lock()


class RelayHandler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_GET(self):
        namespace = self.authorized_namespace()
        if namespace is None:
            return
        with lock:
            stored = objects.get(namespace)
        if stored is None:
            return self.reply(404)
        self.reply(200, stored[1], stored[0])

    def do_PUT(self):
        namespace = self.authorized_namespace()
        if namespace is None:
            return
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        with lock:
            current = objects.get(namespace)
            current_version = current[1] if current else None
            if_match = self.headers.get("If-Match")
            # Create only while nothing is stored; replace only the version the writer read.
            if (self.headers.get("If-None-Match") == "*" and current) or (
                if_match is not None and if_match != current_version
            ):
                return self.reply(412, current_version)
            version = '"' + hashlib.sha256(body).hexdigest() + '"'
            objects[namespace] = (body, version)
        self.reply(201 if current is None else 204, version)

    def authorized_namespace(self):
        match = OBJECT_PATH.match(self.path)
        if match is None:
            self.reply(404)
            return None
        if self.headers.get("Passary-Relay-Version") != "1":
            self.reply(400)
            return None
        capability = CAPABILITY.match(self.headers.get("Authorization") or "")
        if capability is None:
            self.reply(401)
            return None
        with lock:
            granted = capabilities.setdefault(match.group(1), capability.group(1))
        if granted != capability.group(1):
            self.reply(403)
            return None
        return match.group(1)

    def reply(self, status, version=None, body=b""):
        self.send_response(status)
        if version:
            self.send_header("ETag", version)
        if body:
            self.send_header("Content-Type", "application/vnd.passary.vault+json")
        self.send_header("Cache-Control", "no-store")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, format, *args):
        pass


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", 0), RelayHandler)
    print(server.server_address[1], flush=True)
    server.serve_forever()
