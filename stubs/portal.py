#!/usr/bin/env python3
"""Stand-in for the government GST portal, for runs and tests on this machine.

It is not the portal: it knows only the taxpayers in stubs/portal/ (one JSON file per GSTIN: login,
notices and orders, case folders, and per month the GSTR-1, GSTR-3B and GSTR-2B figures), and answers
the calls GST Guard makes from those files and the request. A sign-in needs the text of the last captcha
drawn for that cookie; the text is printed here ("captcha: ABC123") and written to portal-captcha.txt in
$GSTGUARD_STUBS_DIR. One session per user: signing in again ends the earlier session, whose calls then
get HTTP 401. Notice dates are counted from today (the files give days before or after it), and notice
PDFs are drawn from the notice's own details. Usage: portal.py PORT
"""
import datetime
import io
import json
import os
import random
import secrets
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

from PIL import Image, ImageDraw

HERE = os.path.dirname(os.path.abspath(__file__))
STATE = os.environ.get("GSTGUARD_STUBS_DIR", "/tmp/gstguard-stubs")
COOKIE = "PORTAL_SESSION"
TAXPAYERS = {}
for f in sorted(os.listdir(os.path.join(HERE, "portal"))):
    if f.endswith(".json"):
        with open(os.path.join(HERE, "portal", f), encoding="utf-8") as fh:
            TAXPAYERS[f[:-5]] = json.load(fh)
sessions = {}  # session id -> {"captcha": text or None, "gstin": signed-in GSTIN or None}
lock = threading.Lock()


def captcha_png(text):
    img = Image.new("RGB", (64, 18), "white")
    draw = ImageDraw.Draw(img)
    for _ in range(4):
        draw.line([(random.randint(0, 63), random.randint(0, 17)), (random.randint(0, 63), random.randint(0, 17))], fill="grey")
    draw.text((4, 3), text, fill="black")
    out = io.BytesIO()
    img.resize((192, 54)).save(out, "PNG")
    return out.getvalue()


def pdf(lines):
    """A one-page PDF with the lines as text, for pdftotext and a PDF viewer alike."""
    esc = [l.replace("\\", "\\\\").replace("(", "\\(").replace(")", "\\)") for l in lines]
    stream = "BT /F1 11 Tf 50 790 Td 16 TL " + " ".join(f"({l}) Tj T*" for l in esc) + " ET"
    objs = ["<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            f"<< /Length {len(stream.encode('latin-1'))} >>\nstream\n{stream}\nendstream"]
    out, offsets = "%PDF-1.4\n", []
    for i, o in enumerate(objs, 1):
        offsets.append(len(out.encode("latin-1")))
        out += f"{i} 0 obj\n{o}\nendobj\n"
    xref = len(out.encode("latin-1"))
    out += f"xref\n0 {len(objs) + 1}\n0000000000 65535 f \n" + "".join(f"{o:010d} 00000 n \n" for o in offsets)
    out += f"trailer\n<< /Size {len(objs) + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n"
    return out.encode("latin-1", "replace")


def day(offset):
    return (datetime.date.today() + datetime.timedelta(days=offset)).strftime("%d/%m/%Y")


def notice_row(n):
    row = {"noticeOrderId": n["id"], "type": n["type"], "applnCd": n["code"], "descr": n["descr"],
           "issuedBy": n.get("issuedBy", ""), "dtOfIssue": day(n["issued"]),
           "dueDate": day(n["due"]) if "due" in n else "As Applicable", "amount": n.get("amount", "NA"),
           "docId": n.get("docId", ""), "applnId": n.get("applnId", ""), "authStatus": n.get("authStatus", "")}
    if "appDefId" in n:
        row["appDefId"] = n["appDefId"]
    if n.get("attachments"):
        row["suppDcxTxofr"] = n["attachments"]
    return row


def notice_pdf(gstin, t, n):
    lines = ["Goods and Services Tax", n["descr"], f"Reference No: {n['id']}", f"Date of issue: {day(n['issued'])}",
             f"GSTIN: {gstin}", f"Name: {t['name']}"]
    if "due" in n:
        lines.append(f"Reply due by: {day(n['due'])}")
    if n.get("amount", "NA") != "NA":
        lines.append(f"Amount of tax: Rs {n['amount']}")
    if "period" in n:
        lines.append(f"Tax period: {n['period'][:2]}/{n['period'][2:]}")
    return pdf(lines + [n.get("issuedBy", "")])


def ym(p):
    return int(p[2:]) * 100 + int(p[:2])


def next_month_day(p, d):
    m, y = int(p[:2]) % 12 + 1, int(p[2:]) + (1 if p[:2] == "12" else 0)
    return f"{d:02d}/{m:02d}/{y}"


def heads(a):  # [igst, cgst, sgst, cess] or [txval, igst, cgst, sgst, cess]
    keys = ["iamt", "camt", "samt", "csamt"]
    return dict(zip(keys, a)) if len(a) == 4 else {"txval": a[0], **dict(zip(keys, a[1:]))}


def error(code, message):
    return {"status": 0, "error": {"errorCode": code, "message": message}}


def rolestatus(t, p):
    today = datetime.date.today()
    quarterly = t["filer"] == "Q"
    returns = []
    if ym(t["registeredFrom"]) <= ym(p) < today.year * 100 + today.month and (not quarterly or int(p[:2]) % 3 == 0):
        month = t["returns"].get(p, {})
        for ty, key, due in (("GSTR1", "gstr1", 13 if quarterly else 11), ("GSTR3B", "gstr3b", 22 if quarterly else 20)):
            returns.append({"return_ty": ty, "status": "FIL" if key in month else "NF", "due_dt": next_month_day(p, due),
                            "dof": month.get(key, {}).get("filed", "")})
    return {"status": 1, "data": {"userPref": t["filer"], "user": [{"returns": returns}] if returns else []}}


def gstr3b(t, p):
    r = t["returns"].get(p, {}).get("gstr3b")
    if not r:
        return error("RT-3BAS1009", "GSTR-3B has not been filed for this period.")
    # Tax paid: each head's ITC up to that head's tax, the rest of the tax in cash.
    used = [min(itc, tax) for itc, tax in zip(r["itc"], r["out"][1:])]
    return {"status": 1, "data": {"ret_period": p, "sup_details": {"osup_det": heads(r["out"])},
                                  "itc_elg": {"itc_avl": [{"ty": "OTH", **heads(r["itc"])}]},
                                  "tt_val": {"tt_itc_pd": sum(used), "tt_csh_pd": sum(r["out"][1:]) - sum(used)}}}


def liability(t, p):
    month = t["returns"].get(p, {})
    if "gstr1" not in month and "gstr2b" not in month:
        return error("RT-R1R3B01", "No GSTR-1 or GSTR-2B for this period.")
    itc = [sum(i[k] for i in month.get("gstr2b", [])) for k in (5, 6, 7, 8)]
    liab = {"elgitc": {"itc4a5": {"subtotal": heads(itc)}}}
    if "gstr1" in month:
        liab["sup_details"] = {"osup_3_1a": {"subtotal": heads(month["gstr1"]["out"])}}
    return {"status": 1, "data": {"r3bautopop": {"liabitc": liab}}}


def gstr2b(t, p):
    rows = t["returns"].get(p, {}).get("gstr2b")
    if not rows:
        return error("GTR2B-002", "GSTR-2B is not generated for this period.")
    suppliers = {}
    for ctin, name, inum, dt, txval, igst, cgst, sgst, cess in rows:
        suppliers.setdefault(ctin, {"ctin": ctin, "trdnm": name, "inv": []})["inv"].append(
            {"inum": inum, "dt": dt, "txval": txval, "igst": igst, "cgst": cgst, "sgst": sgst, "cess": cess, "itcavl": "Y"})
    return {"status": 1, "data": {"rtnprd": p, "docdata": {"b2b": list(suppliers.values())}}}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # keeps the connection, as a browser's server does; every answer has its length

    def session(self):
        sid = None
        for part in (self.headers.get("Cookie") or "").split(";"):
            name, _, value = part.strip().partition("=")
            if name == COOKIE and value in sessions:
                sid = value
        if sid is None:
            sid = secrets.token_hex(16)
            sessions[sid] = {"captcha": None, "gstin": None}
            self.new_cookie = sid
        return sid

    def send(self, status, body, ctype="application/json", extra=()):
        if not isinstance(body, bytes):
            body = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        if self.new_cookie:
            self.send_header("Set-Cookie", f"{COOKIE}={self.new_cookie}; Path=/; HttpOnly")
        for k, v in extra:
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(body)

    def handle_any(self, method):
        self.new_cookie = None
        url = urlsplit(self.path)
        path, q = url.path, {k: v[0] for k, v in parse_qs(url.query).items()}
        body = {}
        if method == "POST":
            raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
            body = json.loads(raw or b"{}")
        with lock:
            sid = self.session()
            s = sessions[sid]
            if (method, path) == ("GET", "/services/captcha"):
                s["captcha"] = "".join(random.choice("ABCDEFGHJKLMNPQRSTUVWXYZ23456789") for _ in range(6))
                print("captcha:", s["captcha"], flush=True)
                with open(os.path.join(STATE, "portal-captcha.txt"), "w") as fh:
                    fh.write(s["captcha"])
                return self.send(200, captcha_png(s["captcha"]), "image/png")
            if (method, path) == ("POST", "/services/authenticate"):
                expected, s["captcha"] = s["captcha"], None  # a captcha answers once
                if not expected or str(body.get("captcha", "")).strip().upper() != expected:
                    return self.send(200, {"status": 0, "errorCode": "CAPTCHA_WRONG", "message": "Enter the characters shown in the image."})
                gstin = next((g for g, t in TAXPAYERS.items() if t["username"].lower() == str(body.get("username", "")).lower()
                              and t["password"] == body.get("password")), None)
                if gstin is None:
                    return self.send(200, {"status": 0, "errorCode": "CREDENTIALS_WRONG", "message": "Invalid username or password."})
                for other in sessions.values():  # one session per user: an earlier sign-in ends here
                    if other["gstin"] == gstin:
                        other["gstin"] = None
                s["gstin"] = gstin
                return self.send(200, {"status": 1, "message": "Signed in."})
            gstin = s["gstin"]
        if gstin is None:
            return self.send(401, error("AUTH_REQUIRED", "Your session has expired. Please log in again."))
        t = TAXPAYERS[gstin]
        notices = {(n.get("docId"), n.get("applnId")): n for n in t["notices"]}
        route = (method, path)
        if route == ("GET", "/services/api/ustatus"):
            return self.send(200, {"gstin": gstin, "bname": t["name"], "username": t["username"]})
        if route == ("GET", "/services/auth/notices"):
            return self.send(200, b"<html><body>Notices and Orders</body></html>", "text/html")
        if route == ("POST", "/services/auth/api/get/notices"):
            return self.send(200, [notice_row(n) for n in t["notices"]])
        if method == "GET" and path.startswith("/document/") and tuple(path.split("/")[2:4]) in notices:
            n = notices[tuple(path.split("/")[2:4])]
            return self.send(200, notice_pdf(gstin, t, n), "application/pdf",
                             [("Content-Disposition", f'attachment; filename="{n["id"]}.pdf"')])
        if route == ("GET", "/downloadhb/download/new"):
            for n in t["notices"]:
                for a in n.get("attachments", []):
                    if a["id"] == q.get("docId") and n["applnId"] == q.get("draftId"):
                        return self.send(200, pdf([a["docName"], f"Attached to notice {n['id']}", f"GSTIN: {gstin}"]),
                                         "application/pdf", [("Content-Disposition", f'attachment; filename="{a["docName"]}"')])
        if route == ("POST", "/litserv/auth/api/case/task/get"):
            return self.send(200, t["caseFolders"] if body.get("gstIn") == gstin else [])
        if route == ("GET", "/returns/auth/api/gstr3a/summary"):
            n = next((n for n in t["notices"] if n.get("appDefId") == q.get("defaulter_id") and n["id"] == q.get("order_id")), None)
            if n:
                return self.send(200, {"status": 1, "data": {"ret_period": n["period"], "retTyp": n["return"]}})
            return self.send(200, error("RT-3A404", "No such defaulter notice."))
        period = q.get("rtn_prd") or q.get("retPeriod") or q.get("rtnprd") or q.get("itcprd") or ""
        answers = {"/returns/auth/api/rolestatus": rolestatus, "/returns/auth/api/gstr3b/summary": gstr3b,
                   "/returns/auth/api/gstr3b/getr1r3bliab": liability, "/gstr2b/auth/api/gstr2b/getjson": gstr2b,
                   "/gstr2b/auth/api/gstr2bq/getdata": gstr2b}
        if method == "GET" and path in answers and len(period) == 6 and period.isdigit():
            return self.send(200, answers[path](t, period))
        self.send(404, error("NOT_FOUND", f"No such address: {path}"))

    def do_GET(self):
        self.handle_any("GET")

    def do_POST(self):
        self.handle_any("POST")

    def log_message(self, fmt, *args):
        sys.stderr.write("portal: " + fmt % args + "\n")


if __name__ == "__main__":
    os.makedirs(STATE, exist_ok=True)
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
