#!/usr/bin/env python3
"""Stand-in for the RENNERIO cloud web service, so RENNERIO Dump can run and be tested here.

Written from what the program's Api class (src/Program.cs) sends and reads back; it is not the real
server. It keeps every version of every uploaded file under --data (so they survive a restart) and
serves them back. Its sign-in is a plain stand-in: accounts, projects and members come from the
seed file, and each login hands out a new random key.

    python3 stubs/cloud.py --port 8750 --data DIR [--seed stubs/cloud.json]
"""
import argparse, datetime, hashlib, json, os, secrets, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlsplit


class Refused(Exception):
    def __init__(self, status, message):
        super().__init__(message)
        self.status = status


class Cloud:
    def __init__(self, seed, data):
        self.seed, self.data, self.lock = seed, data, threading.Lock()
        self.index = os.path.join(data, "index.json")
        os.makedirs(os.path.join(data, "blobs"), exist_ok=True)
        self.db = {"keys": {}, "files": {}, "next_id": 1}
        if os.path.exists(self.index):
            with open(self.index, encoding="utf-8") as f:
                self.db = json.load(f)

    def save(self):
        with open(self.index + ".tmp", "w", encoding="utf-8") as f:
            json.dump(self.db, f)
        os.replace(self.index + ".tmp", self.index)

    def handle(self, method, path, headers, body):
        parts = [unquote(p) for p in path.strip("/").split("/")]
        if parts[:1] != ["api"]:
            raise Refused(404, "no such call")
        parts = parts[1:]
        if method == "GET" and parts == ["health"]:
            return {"site": self.seed["site"], "version": self.seed["version"]}, None
        if method == "POST" and parts == ["login"]:
            return self.login(json.loads(body or b"{}")), None
        user = self.user(headers.get("X-API-Key", ""))
        if method == "GET" and parts == ["me"]:
            return {"name": user["name"], "email": user["email"]}, None
        if method == "GET" and parts == ["projects"]:
            return [{"id": p["id"], "name": p["name"], "client": p["client"], "role": p["members"][user["email"]]}
                    for p in self.seed["projects"] if user["email"] in p["members"]], None
        if len(parts) >= 3 and parts[0] == "projects":
            files = self.project(parts[1], user)
            if method == "GET" and parts[2:] == ["folders"]:
                folders = list(self.project_seed(parts[1])["folders"])
                return folders + sorted({p.split("/")[0] for p in files} - set(folders)), None
            if method == "GET" and parts[2:] == ["files"]:
                return [self.describe(p, f) for p, f in sorted(files.items())], None
            if parts[2] == "files" and len(parts) > 3:
                if method == "PUT":
                    return self.put(files, parts[3:], body, headers), None
                if method == "GET":
                    return self.get(files, "/".join(parts[3:]))
        raise Refused(404, "no such call")

    def login(self, req):
        for u in self.seed["users"]:
            if u["email"].lower() == str(req.get("email", "")).lower() and u["password"] == req.get("password"):
                key = secrets.token_hex(20)
                self.db["keys"][key] = {"email": u["email"], "label": req.get("label", "")}
                self.save()
                return {"api_key": key, "user": {"name": u["name"], "email": u["email"]}}
        raise Refused(403, "wrong e-mail or password")

    def user(self, key):
        known = self.db["keys"].get(key)
        if not known:
            raise Refused(401, "no valid X-API-Key: sign in first")
        return next(u for u in self.seed["users"] if u["email"] == known["email"])

    def project_seed(self, pid):
        for p in self.seed["projects"]:
            if str(p["id"]) == pid:
                return p
        raise Refused(404, "no such project")

    def project(self, pid, user):
        if user["email"] not in self.project_seed(pid)["members"]:
            raise Refused(403, "you are not a member of this project")
        return self.db["files"].setdefault(pid, {})

    @staticmethod
    def describe(path, f):
        v = f["versions"][-1]
        return {"id": f["id"], "version": len(f["versions"]), "size": v["size"], "path": path,
                "folder": path.split("/")[0], "name": path.split("/")[-1], "sha256": v["sha256"],
                "uploaded": v["uploaded"]}

    def put(self, files, names, body, headers):
        if len(names) < 2 or any(n in ("", ".", "..") for n in names):
            raise Refused(400, "a file goes inside a folder, e.g. Field/name.ext, with no empty or '..' part")
        path = "/".join(names)
        sha = hashlib.sha256(body).hexdigest()
        with open(os.path.join(self.data, "blobs", sha), "wb") as out:
            out.write(body)
        f = files.get(path)
        if f is None:
            f = files[path] = {"id": self.db["next_id"], "versions": []}
            self.db["next_id"] += 1
        same = [n + 1 for n, v in enumerate(f["versions"]) if v["sha256"] == sha]
        f["versions"].append({"size": len(body), "sha256": sha, "source": headers.get("X-Source", ""),
                              "note": headers.get("X-Note", ""),
                              "uploaded": datetime.datetime.now(datetime.timezone.utc).isoformat(timespec="seconds")})
        self.save()
        summary = "same content as v%d" % same[-1] if same else "%d bytes received" % len(body)
        return {"version": len(f["versions"]), "checks": {"summary": summary,
                                                           "issues": ["empty file"] if not body else []}}

    def get(self, files, path):
        if path not in files:
            raise Refused(404, "no such file: " + path)
        with open(os.path.join(self.data, "blobs", files[path]["versions"][-1]["sha256"]), "rb") as f:
            return f.read(), {"X-File-Version": str(len(files[path]["versions"]))}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def route(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        headers = None
        try:
            with self.server.cloud.lock:
                status, (reply, headers) = 200, self.server.cloud.handle(
                    self.command, urlsplit(self.path).path, self.headers, body)
        except Refused as e:
            status, reply = e.status, {"error": str(e)}
        raw = isinstance(reply, bytes)
        data = reply if raw else json.dumps(reply).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/octet-stream" if raw else "application/json")
        self.send_header("Content-Length", str(len(data)))
        for k, v in (headers or {}).items():
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(data)

    do_GET = do_POST = do_PUT = route


def main():
    here = os.path.dirname(os.path.abspath(__file__))
    ap = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    ap.add_argument("--port", type=int, default=8750)
    ap.add_argument("--data", required=True)
    ap.add_argument("--seed", default=os.path.join(here, "cloud.json"))
    args = ap.parse_args()
    with open(args.seed, encoding="utf-8") as f:
        seed = json.load(f)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.cloud = Cloud(seed, args.data)
    print("cloud stand-in listening on http://127.0.0.1:%d" % server.server_port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
