#!/usr/bin/env python3
"""Stand-in for the sing-box engine, for runs and tests on this machine; not the real engine: it opens
no TUN device and carries no traffic.

    sing-box.py run -c CONFIG -D DIR

Reads the config and serves its controller (experimental.clash_api.external_controller): the outbounds
as proxies, the selector's pick, and delay tests that time a TCP connect to each outbound's
server:server_port. Logs to stderr; a config it can't read ends it with a FATAL line and exit code 1.
"""
import argparse
import datetime
import json
import math
import os
import socket
import sys
import threading
import time
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

START = time.monotonic()
TYPES = {"selector": "Selector", "urltest": "URLTest", "direct": "Direct", "block": "Reject"}
lock = threading.Lock()


def log(level, text):
    print(f"{level}[{int(time.monotonic() - START):04d}] {text}", file=sys.stderr, flush=True)


def view(tag):
    o = outbounds[tag]
    v = {"type": TYPES.get(o["type"], o["type"].capitalize()), "name": tag, "history": history[tag]}
    if "outbounds" in o:
        v["all"] = o["outbounds"]
        v["now"] = selected[tag] if o["type"] == "selector" else fastest.get(tag, o["outbounds"][0])
    return v


def measure(tag, timeout, done):
    """Delay of one outbound in ms, or None when it doesn't answer; a group's is its current member's."""
    if tag in done:
        return done[tag]
    o = outbounds[tag]
    delay = None
    if o["type"] == "selector":
        delay = measure(selected[tag], timeout, done)
    elif o["type"] == "urltest":
        alive = {m: d for m in o["outbounds"] if (d := measure(m, timeout, done)) is not None}
        if alive:
            fastest[tag] = min(alive, key=alive.get)
            delay = alive[fastest[tag]]
    elif "server" in o:
        begun = time.monotonic()
        try:
            socket.create_connection((o["server"], o["server_port"]), timeout=timeout / 1000).close()
            delay = max(1, math.ceil((time.monotonic() - begun) * 1000))
        except OSError as e:
            log("ERROR", f"outbound/{o['type']}[{tag}]: {e}")
    if delay is not None:
        history[tag].append({"time": datetime.datetime.now(datetime.timezone.utc).isoformat(), "delay": delay})
    done[tag] = delay
    return delay


class Controller(BaseHTTPRequestHandler):
    def send(self, status, body=None):
        raw = b"" if body is None else json.dumps(body, ensure_ascii=False).encode()
        self.send_response(status)
        if body is not None:
            self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(raw)))
        self.end_headers()
        self.wfile.write(raw)

    def parts(self):
        url = urllib.parse.urlsplit(self.path)
        return [urllib.parse.unquote(p) for p in url.path.split("/") if p], urllib.parse.parse_qs(url.query)

    def do_GET(self):
        parts, query = self.parts()
        with lock:
            if parts == ["proxies"]:
                return self.send(200, {"proxies": {tag: view(tag) for tag in outbounds}})
            if len(parts) == 2 and parts[0] == "proxies" and parts[1] in outbounds:
                return self.send(200, view(parts[1]))
            if len(parts) == 3 and parts[0] == "group" and parts[2] == "delay" \
                    and "outbounds" in outbounds.get(parts[1], {}):
                timeout = int(query.get("timeout", ["5000"])[0])
                done = {}
                members = outbounds[parts[1]]["outbounds"]
                for m in members:
                    measure(m, timeout, done)
                return self.send(200, {m: done[m] for m in members if done[m] is not None})
        self.send(404, {"message": "Resource not found"})

    def do_PUT(self):
        parts, _ = self.parts()
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        with lock:
            o = outbounds.get(parts[1]) if len(parts) == 2 and parts[0] == "proxies" else None
            if o is None:
                return self.send(404, {"message": "Resource not found"})
            if o["type"] != "selector" or body.get("name") not in o["outbounds"]:
                return self.send(400, {"message": f"Selector update error: {body.get('name')} not found"})
            selected[parts[1]] = body["name"]
        log("INFO", f"outbound/selector[{parts[1]}]: selected {body['name']}")
        self.send(204)

    def log_message(self, fmt, *a):
        pass  # like sing-box at level info, requests to the controller are not logged


parser = argparse.ArgumentParser(prog="sing-box")
parser.add_argument("command", choices=["run"])
parser.add_argument("-c", dest="config", required=True)
parser.add_argument("-D", dest="directory")
args = parser.parse_args()

try:
    with open(args.config, encoding="utf-8") as f:
        config = json.load(f)
    if args.directory:
        os.makedirs(args.directory, exist_ok=True)
        os.chdir(args.directory)
    outbounds = {o["tag"]: o for o in config["outbounds"]}
    for o in outbounds.values():
        for m in o.get("outbounds", []):
            if m not in outbounds:
                raise ValueError(f"outbound/{o['type']}[{o['tag']}]: dependency[{m}] not found")
    history = {tag: [] for tag in outbounds}
    selected = {tag: o.get("default") or o["outbounds"][0] for tag, o in outbounds.items() if o["type"] == "selector"}
    fastest = {}
    host, port = config["experimental"]["clash_api"]["external_controller"].rsplit(":", 1)
    server = ThreadingHTTPServer((host, int(port)), Controller)
except Exception as e:
    log("FATAL", f"start service: {args.config}: {e}")
    sys.exit(1)

log("INFO", f"clash-api: restful api listening at {host}:{port}")
log("INFO", "sing-box started")
server.serve_forever()
