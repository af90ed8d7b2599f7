#!/usr/bin/env python3
"""Stand-in for Meta's WhatsApp Cloud API (the graph address Messenger.cs posts to), for runs and tests
on this machine; the program reaches it when GSTGUARD_WHATSAPP_URL points at it.

POST /<version>/<phone number id>/messages with a template message. The Bearer token must equal
$GSTGUARD_STUB_WHATSAPP_TOKEN (default "stub-whatsapp-token"), else HTTP 401 with an
{"error": {...}} object as the Graph API gives. The payload must name a template, a language code
and carry exactly one body parameter of type text, else HTTP 400. Each accepted message is written
as a JSON file to the folder given, and the answer is {"messages": [{"id": ...}]}.
Usage: whatsapp.py PORT FOLDER
"""
import json
import os
import re
import sys
import uuid
from http.server import ThreadingHTTPServer

from jsonhttp import JsonHandler

TOKEN = os.environ.get("GSTGUARD_STUB_WHATSAPP_TOKEN") or "stub-whatsapp-token"
PATH = re.compile(r"^/v[0-9.]+/([^/]+)/messages$")


def template_error(p):
    """What is wrong with a template message payload, or None."""
    t = p.get("template") if isinstance(p, dict) else None
    if p.get("messaging_product") != "whatsapp" or p.get("type") != "template" or not isinstance(t, dict):
        return "a template message with messaging_product whatsapp is expected"
    if not re.fullmatch(r"\d{8,15}", str(p.get("to", ""))):
        return "the recipient's number is not valid"
    if not t.get("name"):
        return "the template name is missing"
    if not (t.get("language") or {}).get("code"):
        return "the template language code is missing"
    bodies = [c for c in t.get("components") or [] if c.get("type") == "body"]
    params = (bodies[0].get("parameters") or []) if len(bodies) == 1 else []
    if len(params) != 1 or params[0].get("type") != "text" or not params[0].get("text"):
        return "the template expects exactly one body parameter of type text"
    if "\n" in params[0]["text"] or "    " in params[0]["text"]:
        return "a parameter cannot have new lines or more than 4 consecutive spaces"
    return None


class Handler(JsonHandler):
    def error(self, status, message, kind, code):
        self.send_json(status, {"error": {"message": message, "type": kind, "code": code,
                                          "fbtrace_id": uuid.uuid4().hex[:16]}})

    def do_POST(self):
        raw = self.rfile.read(int(self.headers.get("Content-Length", 0)))  # read whole, so the kept connection stays in step
        m = PATH.match(self.path)
        if not m:
            return self.error(404, "Unknown path components: " + self.path, "OAuthException", 2500)
        if self.headers.get("Authorization", "") != "Bearer " + TOKEN:
            return self.error(401, "Invalid OAuth access token - Cannot parse access token", "OAuthException", 190)
        try:
            payload = json.loads(raw)
        except ValueError:
            return self.error(400, "The request body is not JSON", "OAuthException", 100)
        why = template_error(payload)
        if why:
            return self.error(400, "(#100) Invalid parameter: " + why, "OAuthException", 100)
        t = payload["template"]
        wamid = "wamid." + uuid.uuid4().hex
        record = {"id": wamid, "phone_number_id": m.group(1), "to": payload["to"], "template": t["name"],
                  "language": t["language"]["code"], "text": t["components"][0]["parameters"][0]["text"]}
        path = os.path.join(self.server.folder, wamid + ".json")
        with open(path + ".part", "w") as f:
            json.dump(record, f, indent=1)
        os.replace(path + ".part", path)  # a reader never sees half a file
        self.send_json(200, {"messaging_product": "whatsapp", "contacts": [{"input": payload["to"], "wa_id": payload["to"]}],
                             "messages": [{"id": wamid}]})


def main():
    port, folder = int(sys.argv[1]), sys.argv[2]
    os.makedirs(folder, exist_ok=True)
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    server.folder = folder
    print("WhatsApp Cloud API on http://127.0.0.1:%d, messages to %s (token from GSTGUARD_STUB_WHATSAPP_TOKEN)" % (port, folder), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
