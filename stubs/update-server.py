#!/usr/bin/env python3
"""Stand-in for the game's update server. It serves, over HTTPS on 127.0.0.1:443, a manifest built
at start from a release folder, and that folder's files under the manifest's baseUrl.

usage: update-server.py CERT KEY RELEASE_FOLDER VERSION [DELETE_PATH ...]"""
import hashlib, http.server, json, os, ssl, sys, urllib.parse

cert, key, release, version, deletes = sys.argv[1], sys.argv[2], sys.argv[3], sys.argv[4], sys.argv[5:]
files_path = f"/client-updates/releases/{version}/files/"
files = {}
for folder, _, names in os.walk(release):
    for name in names:
        full = os.path.join(folder, name)
        files[os.path.relpath(full, release).replace(os.sep, "/")] = full


def entry(path):
    with open(files[path], "rb") as source:
        data = source.read()
    return {"path": path, "size": len(data), "sha256": hashlib.sha256(data).hexdigest()}


manifest = json.dumps({
    "schema": 1,
    "version": version,
    "baseUrl": "https://game.example" + files_path,
    "entryPoint": "TorreRa.exe",
    "files": [entry(path) for path in sorted(files)],
    "delete": deletes,
}).encode()


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_GET(self):
        path = urllib.parse.urlsplit(self.path).path
        relative = urllib.parse.unquote(path[len(files_path):])
        if path == "/client-updates/manifest.json":
            self.answer(200, manifest)
        elif path.startswith(files_path) and relative in files:
            with open(files[relative], "rb") as source:
                self.answer(200, source.read())
        else:
            self.answer(404, b"not found")

    def answer(self, status, body):
        self.send_response(status)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
print(f"update server: version {version}, {len(files)} files", flush=True)
server.serve_forever()
