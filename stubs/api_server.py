#!/usr/bin/env python3
"""Stand-in for the Obravik service API, for runs and tests on this machine; not the real service.

    python3 stubs/api_server.py --port 8080 [--data FILE]

Serves the API under /api/v1 on 127.0.0.1 and prints that address when it is ready: sign-in, this
PC's profile, seats (activate, takeover, release) and each seat's engine config, a sing-box config
at /sub/<seat>. Accounts and entry points come from the data file (api_data.json beside this file),
read again on every request. Entry points that are up get a 127.0.0.1 port that accepts TCP; one
that is down gets a port on which nothing listens. Sessions and seats live in memory.
"""
import argparse
import datetime
import json
import os
import secrets
import socket
import threading
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PREFIX = "/api/v1"
lock = threading.RLock()
sessions = {}  # token -> member_id
seats = {}     # seat id -> {"member", "device", "name"}, oldest first
ports = {}     # (tag, up) -> socket


def load():
    with open(args.data, encoding="utf-8") as f:
        return json.load(f)


def find(data, member_id):
    return next((a for a in data["accounts"] if a["member_id"] == member_id), None)


def eligible(account):
    expires = datetime.datetime.fromisoformat(account["expires_at"])
    return expires > datetime.datetime.now(datetime.timezone.utc)


def accept_forever(sock):
    while True:
        conn, _ = sock.accept()
        conn.close()


def entry_port(entry):
    key = (entry["tag"], bool(entry.get("up", True)))
    with lock:
        if key not in ports:
            sock = socket.socket()
            sock.bind(("127.0.0.1", 0))  # bound but not listening: connections are refused
            if key[1]:
                sock.listen()
                threading.Thread(target=accept_forever, args=(sock,), daemon=True).start()
            ports[key] = sock
        return ports[key].getsockname()[1]


def engine_config(data):
    entries = [{"type": "socks", "tag": e["tag"], "server": "127.0.0.1", "server_port": entry_port(e)}
               for e in data["entries"]]
    tags = [e["tag"] for e in entries]
    return {
        "log": {"level": "info"},
        "inbounds": [{"type": "tun", "tag": "tun-in", "address": ["172.19.0.1/30"],
                      "auto_route": True, "strict_route": True}],
        "outbounds": [{"type": "selector", "tag": "proxy", "outbounds": ["auto"] + tags, "default": "auto"},
                      {"type": "urltest", "tag": "auto", "outbounds": tags}]
                     + entries + [{"type": "direct", "tag": "direct"}],
        "route": {"final": "proxy", "auto_detect_interface": True},
    }


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def do_DELETE(self):
        self.route("DELETE")

    def send(self, status, body=None):
        raw = b"" if body is None else json.dumps(body, ensure_ascii=False).encode()
        self.send_response(status)
        if body is not None:
            self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(raw)))
        self.end_headers()
        self.wfile.write(raw)

    def error(self, status, code, message):
        self.send(status, {"error": {"code": code, "message": message}})

    def route(self, method):
        url = urllib.parse.urlsplit(self.path)
        data = load()
        if method == "GET" and url.path.startswith("/sub/"):
            return self.subscription(data, url.path[len("/sub/"):], urllib.parse.parse_qs(url.query))
        path = url.path[len(PREFIX):] if url.path.startswith(PREFIX + "/") else None
        if method == "POST" and path == "/sessions":
            return self.sign_in(data)
        auth = self.headers.get("Authorization", "")
        with lock:
            member = sessions.get(auth[len("Bearer "):]) if auth.startswith("Bearer ") else None
        account = find(data, member) if member else None
        if account is None:
            return self.error(401, "unauthorized", "다시 로그인해 주세요.")
        device = self.headers.get("X-Obravik-Device", "")
        if not device:
            return self.error(400, "no_device", "기기 번호가 없어요.")
        name = urllib.parse.unquote(self.headers.get("X-Obravik-Device-Name", "")) or device
        with lock:
            if method == "GET" and path == "/ip/profile":
                return self.send(200, self.profile(account, device))
            if method == "POST" and path == "/ip/activate":
                return self.activate(account, device, name)
            if method == "POST" and path == "/ip/device/takeover":
                return self.takeover(account, device, name)
            if method == "DELETE" and path == "/ip/device":
                for seat in self.held(account, device):
                    del seats[seat]
                return self.send(204)
        self.error(404, "not_found", "없는 주소예요.")

    def sign_in(self, data):
        length = int(self.headers.get("Content-Length", 0))
        body = json.loads(self.rfile.read(length) or b"{}")
        account = find(data, body.get("member_id"))
        if account is None or account["password"] != body.get("password"):
            return self.error(401, "bad_credentials", "아이디 또는 비밀번호가 맞지 않아요.")
        token = secrets.token_urlsafe(24)
        with lock:
            sessions[token] = account["member_id"]
        self.send(200, {"token": token})

    @staticmethod
    def held(account, device):
        return [k for k, s in seats.items() if s["member"] == account["member_id"] and s["device"] == device]

    @staticmethod
    def others(account, device):
        return [k for k, s in seats.items() if s["member"] == account["member_id"] and s["device"] != device]

    def profile(self, account, device):
        p = {"eligible": eligible(account), "brand": account.get("brand", ""),
             "assigned_ip": account["assigned_ip"], "expires_at": account["expires_at"]}
        mine, others = self.held(account, device), self.others(account, device)
        if not p["eligible"]:
            p["message"] = "사용 기간이 끝났어요. 홈페이지에서 기간을 연장해 주세요."
        elif mine:
            host, port = self.server.server_address[:2]
            url = f"http://{host}:{port}/sub/{mine[0]}"
            p["subscription_url"] = url
            p["subscription_urls"] = {"pc": url}
        elif len(others) >= account["seats"]:
            p["device_full"] = True
            p["takeover_device"] = seats[others[0]]["name"]
        return p

    def activate(self, account, device, name):
        if not eligible(account):
            return self.error(403, "not_eligible", "사용 기간이 끝나 접속 권한을 받을 수 없어요.")
        if not self.held(account, device):
            if len(self.others(account, device)) >= account["seats"]:
                return self.error(409, "device_full", f"기기 {account['seats']}대를 모두 쓰고 있어요.")
            seats[secrets.token_hex(16)] = {"member": account["member_id"], "device": device, "name": name}
        self.send(200, self.profile(account, device))

    def takeover(self, account, device, name):
        if not eligible(account):
            return self.error(403, "not_eligible", "사용 기간이 끝나 접속 권한을 받을 수 없어요.")
        if not self.held(account, device):
            others = self.others(account, device)
            if not others:
                return self.error(409, "no_device", "넘겨받을 기기가 없어요.")
            del seats[others[0]]  # the seat's old address stops working
            seats[secrets.token_hex(16)] = {"member": account["member_id"], "device": device, "name": name}
        self.send(200, self.profile(account, device))

    def subscription(self, data, seat_id, query):
        with lock:
            seat = seats.get(seat_id)
        if seat is None:
            return self.error(404, "no_seat", "이 기기 자리가 없어요.")
        account = find(data, seat["member"])
        if account is None or not eligible(account):
            return self.error(410, "expired", "사용 기간이 끝났어요.")
        self.send(200, None if query.get("check") == ["1"] else engine_config(data))


parser = argparse.ArgumentParser(description="Stand-in for the Obravik service API.")
parser.add_argument("--port", type=int, default=8080, help="0 takes any free port")
parser.add_argument("--data", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "api_data.json"))
args = parser.parse_args()

server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
print(f"http://127.0.0.1:{server.server_address[1]}{PREFIX}", flush=True)
server.serve_forever()
