#!/usr/bin/env python3
"""A small working stand-in for the Kiwi API server, which is not part of this project.

It serves what the launcher's Api (src/Auth.cs) asks of it under /api/, on 127.0.0.1 at --port,
with its state in memory: sign-in, founder access, promotion codes, player counts and presence,
the cloud save, the launcher's self-update (--launcher FILE) and the website hand-off.
Keys are never accepted: register and redeem refuse every one, and no key exists anywhere.
Times are seconds since 1970; every error is a JSON object with "detail"."""
import argparse, hashlib, json, secrets, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

# The provisioned accounts, each with its own promotion codes.
ACCOUNTS = {
    "kiwi": {"password": "kiwi-pass", "edition": "looker1", "tester": True, "email": "kiwi@elnevex.example", "secured": True,
             "codes": {"LAUNCH": {"title": "Launch", "rewards": {"roubles": 1500, "xp": 200, "items": [{"id": "medkit", "count": 3}]}}}},
    "moa": {"password": "moa-pass", "edition": "alpha", "tester": False, "email": "", "secured": False,
            "codes": {"WELCOME": {"title": "Welcome", "rewards": {"xp": 500}}}},
}
HEARTBEAT_WINDOW = 60   # a heartbeat older than this is no longer in a game
PLAYTIME_GAP = 120      # a longer gap between two playing heartbeats is not counted

lock = threading.Lock()
sessions, handoffs, requests, presence, saves, redeemed, playtime = {}, {}, {}, {}, {}, {}, {}
options = None


def account_json(name, channel=None):
    a = ACCOUNTS[name]
    d = {"username": name, "edition": a["edition"], "tester": a["tester"], "email": a["email"], "secured": a["secured"],
         "playtime": int(playtime.get(name, 0))}
    save = saves.get((name, channel))
    if save:
        d["save"] = {k: save[k] for k in ("version", "sha256", "size", "updated")}
    return d


def code_json(name, code):
    d = dict(ACCOUNTS[name]["codes"][code], code=code)
    if (name, code) in redeemed:
        d["at"] = redeemed[(name, code)]
    return d


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # every answer has a Content-Length, so the client may keep its connection

    def send(self, status, body, content_type="application/json"):
        data = body if isinstance(body, bytes) else json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def fail(self, status, detail, **extra):
        self.send(status, dict(extra, detail=detail))

    def user(self):
        auth = self.headers.get("Authorization", "")
        return sessions.get(auth[7:]) if auth.startswith("Bearer ") else None

    def counts(self, name):
        now = time.time()
        live = [c for p, c, at in presence.values() if p and now - at < HEARTBEAT_WINDOW]
        d = {"in_game": len(live)}
        if name:
            d.update(live=live.count("live"), testing=live.count("testing"), playtime=int(playtime.get(name, 0)))
        return d

    def access(self, caller):
        req = requests.get(caller)
        d = {"open": not options.closed, "support": "support@elnevex.example", "status": "pending" if req else "none"}
        if req:
            d["requested"] = req["at"]
        return d

    def handle_any(self, method):
        url = urlparse(self.path)
        if not url.path.startswith("/api/"):
            return self.fail(404, "Not found")
        path, query = url.path[5:], {k: v[0] for k, v in parse_qs(url.query).items()}
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        body = {}
        if method == "POST" and raw:
            try:
                body = json.loads(raw)
            except ValueError:
                return self.fail(400, "The body is not JSON")
        with lock:
            self.route(method, path, query, body, raw, self.user())

    def route(self, method, path, query, body, raw, name):
        route = (method, path)
        if route == ("POST", "login"):
            a = ACCOUNTS.get(body.get("username", ""))
            if not a or a["password"] != body.get("password"):
                return self.fail(401, "Wrong username or password")
            token = secrets.token_hex(32)
            sessions[token] = body["username"]
            return self.send(200, dict(account_json(body["username"]), token=token))
        if route == ("POST", "register"):
            return self.fail(403, "That key is not valid")
        if route == ("GET", "access") or route == ("POST", "access"):
            caller = name or self.client_address[0]
            if method == "POST":
                if options.closed:
                    return self.fail(403, "Founder access is closed")
                requests[caller] = {"message": body.get("message", ""), "at": time.time()}
            return self.send(200, self.access(caller))
        if route == ("GET", "players"):
            return self.send(200, self.counts(name))
        if route == ("GET", "launcher"):
            if not options.launcher:
                return self.send(200, {"version": 0, "sha256": ""})
            with open(options.launcher, "rb") as f:
                return self.send(200, {"version": options.launcher_version, "sha256": hashlib.sha256(f.read()).hexdigest()})
        if route == ("GET", "launcher/download"):
            if not options.launcher:
                return self.fail(404, "No launcher has been uploaded")
            with open(options.launcher, "rb") as f:
                return self.send(200, f.read(), "application/octet-stream")
        if method == "GET" and path.startswith("handoff/"):
            who = handoffs.pop(path[8:], None)
            return self.send(200, {"username": who}) if who else self.fail(410, "This address has been used")
        if not name:
            return self.fail(401, "Not signed in")
        # Everything below needs a session.
        channel = query.get("channel", "live")
        if route == ("POST", "logout"):
            sessions.pop(self.headers["Authorization"][7:], None)
            return self.send(200, {})
        if route == ("GET", "me"):
            return self.send(200, account_json(name, channel))
        if route == ("POST", "redeem"):
            return self.fail(403, "That key is not valid")
        if route == ("POST", "promo/redeem"):
            code = body.get("code", "")
            if code not in ACCOUNTS[name]["codes"]:
                return self.fail(404, "No such promotion code on this account")
            redeemed.setdefault((name, code), time.time())
            return self.send(200, code_json(name, code))
        if route == ("GET", "promo"):
            return self.send(200, {"codes": [code_json(name, c) for c in ACCOUNTS[name]["codes"]]})
        if route == ("POST", "presence"):
            now, playing = time.time(), bool(body.get("playing"))
            was_playing, _, last = presence.get(name, (False, None, 0))
            if playing and was_playing and now - last <= PLAYTIME_GAP:
                playtime[name] = playtime.get(name, 0) + now - last
            presence[name] = (playing, body.get("channel", "live"), now)
            return self.send(200, self.counts(name))
        if route == ("GET", "save"):
            save = saves.get((name, channel))
            return self.send(200, save["data"], "application/octet-stream") if save else self.fail(404, "No cloud save yet")
        if route == ("PUT", "save"):
            save = saves.get((name, channel))
            if save and save["version"] > int(self.headers.get("X-Base-Version") or 0) and query.get("force") != "1":
                return self.fail(409, "The cloud save is newer", version=save["version"], updated=save["updated"])
            version = (save["version"] if save else 0) + 1
            saves[(name, channel)] = {"data": raw, "version": version, "sha256": hashlib.sha256(raw).hexdigest(),
                                      "size": len(raw), "updated": time.time()}
            return self.send(200, {"version": version})
        if route == ("POST", "account/handoff"):
            token = secrets.token_urlsafe(24)
            handoffs[token] = name
            return self.send(200, {"url": "http://127.0.0.1:%d/api/handoff/%s" % (options.port, token)})
        return self.fail(404, "Not found")

    def do_GET(self): self.handle_any("GET")
    def do_POST(self): self.handle_any("POST")
    def do_PUT(self): self.handle_any("PUT")


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8000)
    parser.add_argument("--closed", action="store_true", help="founder access is closed")
    parser.add_argument("--launcher", help="the launcher exe that GET launcher serves")
    parser.add_argument("--launcher-version", type=int, default=1)
    options = parser.parse_args()
    ThreadingHTTPServer(("127.0.0.1", options.port), Handler).serve_forever()
