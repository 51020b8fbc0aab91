#!/usr/bin/env python3
"""Stand-in for Bellalia's account service (a sign-in and billing service, not rebuilt here).

Answers the calls DesktopAccountApi makes, on 127.0.0.1 only, for one account: a device link is
confirmed once it has been polled, no paid entitlement is ever reported (the account is on the free
plan), and the free Wi-Fi allowance (one transfer up to 1 GB) keeps real bookkeeping of reservations
and settlements across links. Links and allowance are kept in the --state file, so neither a relink
nor a restart hands out the free transfer again.

    python3 stubs/account_service.py [--port 8765] [--code-lifetime 600] [--state FILE]

Point Bellalia at it with BELLALIA_ACCOUNT_API=http://127.0.0.1:8765/api/bellalia/device/
"""
import argparse, json, os, secrets, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

FREE_BYTES = 1_000_000_000
lock = threading.Lock()
# links: device secret -> {"code", "expires", "polls", "linked"};
# account: {"bytes", "transfers", "reservations": {id: [bytes, open]}}
state = {"links": {}, "account": {"bytes": FREE_BYTES, "transfers": 1, "reservations": {}}}


def save():
    # Written to a temporary file and moved over the old one, so a stop never leaves half a file.
    os.makedirs(os.path.dirname(os.path.abspath(args.state)), exist_ok=True)
    with open(args.state + ".tmp", "w") as file:
        json.dump(state, file)
    os.replace(args.state + ".tmp", args.state)


def view(account):
    return {"allowance": {"plan": "free", "remainingBytes": account["bytes"], "limitBytes": FREE_BYTES,
                          "remainingTransfers": account["transfers"], "resetsAt": None,
                          "starterAvailable": False, "rewardCredits": 0}}


class Handler(BaseHTTPRequestHandler):
    # Keeps connections open between requests, as the HTTP client expects.
    protocol_version = "HTTP/1.1"

    def reply(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        path, _, query = self.path.partition("?")
        environment = "Sandbox" if "environment=Sandbox" in query else "Production"
        action = path.rstrip("/").split("/")[-1]
        with lock:
            try:
                if path.endswith("/device/" + action):
                    return self.device(action, body, environment)
                if path.endswith("/allowance/" + action):
                    return self.allowance(action, body)
            finally:
                save()
        self.reply(404, {"error": "not_found"})

    def device(self, action, body, environment):
        if action == "start":
            secret = secrets.token_urlsafe(32)
            code = "".join(secrets.choice("BCDFGHJKLMNPQRSTVWXZ") for _ in range(8))
            links[secret] = {"code": code, "expires": time.time() + args.code_lifetime, "polls": 0, "linked": False}
            return self.reply(200, {"userCode": code[:4] + "-" + code[4:], "deviceSecret": secret,
                                    "expiresAtMs": int(links[secret]["expires"] * 1000)})
        link = links.get(body.get("deviceSecret"))
        if link is None or (not link["linked"] and link["expires"] <= time.time()):
            return self.reply(404, {"error": "device_link_unavailable"})
        if action == "status":
            # The stand-in confirms a pending link on the poll after the first.
            link["polls"] += 1
            link["linked"] = link["linked"] or link["polls"] > 1
            return self.reply(200, {"state": "linked" if link["linked"] else "pending",
                                    "entitlement": None, "environment": environment})
        if action == "unlink":
            del links[body["deviceSecret"]]
            return self.reply(200, {})
        self.reply(404, {"error": "not_found"})

    def allowance(self, action, body):
        link = links.get(body.get("credential") or "")
        if link is None or not link["linked"]:
            return self.reply(401, {"error": "link_required"})
        if action == "status":
            return self.reply(200, view(account))
        reservation = account["reservations"].get(body.get("id"))
        if action == "reserve":
            if reservation is not None:
                return self.reply(409, {"error": "reservation_conflict"})
            size = int(body.get("bytes", 0))
            if account["transfers"] < 1 or size > account["bytes"]:
                return self.reply(409, {"error": "allowance_exceeded"})
            account["transfers"] -= 1
            account["bytes"] -= size
            account["reservations"][body["id"]] = [size, True]
            return self.reply(200, view(account))
        if action == "settle":
            if reservation is None:
                return self.reply(404, {"error": "reservation_not_found"})
            size, open_ = reservation
            if not open_:
                return self.reply(409, {"error": "reservation_closed"})
            account["reservations"][body["id"]] = [size, False]
            if not body.get("completed"):
                # A transfer that didn't finish gives its reservation back.
                account["transfers"] += 1
                account["bytes"] += size
            return self.reply(200, view(account))
        self.reply(404, {"error": "not_found"})

    def log_message(self, *_):
        pass


parser = argparse.ArgumentParser()
parser.add_argument("--port", type=int, default=8765)
parser.add_argument("--code-lifetime", type=float, default=600)
parser.add_argument("--state", default=os.path.join(os.environ.get("XDG_DATA_HOME") or os.path.expanduser("~/.local/share"),
                                                    "Bellalia", "account-service.json"))
args = parser.parse_args()
if os.path.exists(args.state):
    with open(args.state) as file:
        state.update(json.load(file))
links, account = state["links"], state["account"]
server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
print(f"listening on http://127.0.0.1:{server.server_address[1]}/", flush=True)
server.serve_forever()
