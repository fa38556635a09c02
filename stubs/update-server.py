#!/usr/bin/env python3
"""Stand-in for the RaltaNex update server: `update-server.py PORT FOLDER`, see the README."""
import hashlib, http.server, json, pathlib, sys

mod = pathlib.Path(sys.argv[2], "mod")


def sha256(file):
    return hashlib.sha256(file.read_bytes()).hexdigest()


def answer(path):
    if path.startswith("files/"):
        return (mod / path[6:]).read_bytes()
    if path == "manifest.json":
        version = json.loads((mod / "launcher_data.json").read_text())["versionData"]
        files = [{"path": f.relative_to(mod).as_posix(), "size": f.stat().st_size, "sha256": sha256(f)}
                 for f in sorted(mod.rglob("*")) if f.is_file()]
        return json.dumps({"versionId": version["id"], "versionName": version["name"], "files": files}).encode()
    folder = next(mod.parent.joinpath("launcher").iterdir())
    file = next(folder.iterdir())
    if path == "launcher.json":
        return json.dumps({"version": folder.name, "fileName": file.name, "sha256": sha256(file)}).encode()
    if path == "launcher/" + file.name:
        return file.read_bytes()
    raise KeyError(path)


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        try:
            body = answer(self.path[1:])
        except (OSError, KeyError, StopIteration):
            return self.send_error(404)
        self.send_response(200)
        self.end_headers()
        self.wfile.write(body)


server = http.server.HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
print(f"http://127.0.0.1:{server.server_port}/", flush=True)
server.serve_forever()
