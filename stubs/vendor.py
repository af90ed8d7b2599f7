#!/usr/bin/env python3
"""Stand-in for the vendor's licence server (and its update feed), for runs and tests on this machine.

It is not the vendor's server: it never issues a licence, a seat or a client slot. Every licensing
call is refused with HTTP 403 and a JSON object {"errorCode": ..., "errorMessage": ...}, so the
program's licence check stays in force. Usage: vendor.py PORT

The update feed serves the newest GstGuardSetup-VERSION.msi kept beside this file: GET
updates/latest answers its version (from the name), real size, SHA-256, date and notes (the
file's lines), and GET updates/FILE the file itself.
"""
import glob
import hashlib
import os
import sys
from datetime import datetime, timezone
from http.server import ThreadingHTTPServer

from jsonhttp import JsonHandler

API = "/api/v1/gstguard"
REFUSALS = {
    ("POST", API + "/acquire"): ("VOUCHER_UNKNOWN", "This stand-in licence server issues no licences: the voucher was not accepted."),
    ("POST", API + "/seat"): ("NO_LICENCE", "This stand-in licence server grants no seats."),
    ("POST", API + "/seat/release"): ("NO_LICENCE", "This stand-in licence server holds no seats."),
    ("GET", API + "/clients"): ("NO_LICENCE", "This stand-in licence server keeps no client roster."),
    ("POST", API + "/clients"): ("NO_LICENCE", "This stand-in licence server claims no client slots."),
}
HERE = os.path.dirname(os.path.abspath(__file__))


def installers():
    """Installer files beside this file, newest version last."""
    found = glob.glob(os.path.join(HERE, "GstGuardSetup-*.msi"))
    version = lambda f: os.path.basename(f)[len("GstGuardSetup-"):-len(".msi")]
    return sorted(found, key=lambda f: [int(p) for p in version(f).split(".")]), version


def manifest():
    files, version = installers()
    latest = files[-1]
    with open(latest, "rb") as f:
        data = f.read()
    return {
        "version": version(latest),
        "mandatory": False,
        "releasedAtUtc": datetime.fromtimestamp(os.path.getmtime(latest), timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ"),
        "sizeBytes": len(data),
        "sha256": hashlib.sha256(data).hexdigest(),
        "notes": [line.strip() for line in data.decode("utf-8", "replace").splitlines() if line.strip()],
        "url": API + "/updates/" + os.path.basename(latest),
    }


class Handler(JsonHandler):
    def handle_any(self, method):
        path = self.path.split("?", 1)[0]
        if method == "POST":
            self.rfile.read(int(self.headers.get("Content-Length") or 0))
        refusal = REFUSALS.get((method, path))
        installer = os.path.join(HERE, path[len(API + "/updates/"):]) if path.startswith(API + "/updates/") else None
        if method == "GET" and path == API + "/updates/latest":
            self.send_json(200, manifest())
        elif method == "GET" and installer in installers()[0]:
            with open(installer, "rb") as f:
                data = f.read()
            self.send_response(200)
            self.send_header("Content-Type", "application/octet-stream")
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)
        elif refusal:
            self.send_json(403, {"errorCode": refusal[0], "errorMessage": refusal[1]})
        else:
            self.send_json(404, {"errorCode": "NOT_FOUND", "errorMessage": f"No such address: {path}"})

    def do_GET(self):
        self.handle_any("GET")

    def do_POST(self):
        self.handle_any("POST")

    def log_message(self, fmt, *args):
        sys.stderr.write("vendor: " + fmt % args + "\n")


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
