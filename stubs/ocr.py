#!/usr/bin/env python3
"""Stand-in for the vendor's OCR relay (settings.json OcrRelayUrl), for runs and tests on this machine.

It is not the relay and asks no model. POST /v1/extract-notice takes the text out of the uploaded
PDF with poppler-utils' pdftotext and fills the notice's fields by pattern (GSTIN, reference, dates,
form, amounts, issues, requested documents); fields it cannot find are named in
low_confidence_fields. POST /v1/draft-reply writes one section per issue it finds in the prompt,
following the position given there, and cites the annexures listed for that issue. Both need a
Bearer token (any: the relay checks the licence, this stand-in only its presence) and answer
{"success": false, "errorMessage": ...} without one. Usage: ocr.py PORT
"""
import email
import email.policy
import json
import re
import subprocess
import sys
import tempfile
from http.server import ThreadingHTTPServer

from jsonhttp import JsonHandler

MODEL = "stand-in (pdftotext and patterns)"
QUOTA_LIMIT = 500
pages_read = 0

GSTIN = r"\b\d{2}[A-Z]{5}\d{4}[A-Z][1-9A-Z]Z[0-9A-Z]\b"
DATE = r"(\d{1,2})[./-](\d{1,2})[./-](\d{4})"
MONEY = r"(?:Rs\.?|₹|INR)\s*(\d[\d,]*(?:\.\d+)?)"
FY = r"\b(20\d{2})\s*-\s*(?:20)?(\d{2})\b"


def iso(m):
    return f"{int(m.group(3)):04d}-{int(m.group(2)):02d}-{int(m.group(1)):02d}"


def number(s):
    v = float(s.replace(",", ""))
    return int(v) if v.is_integer() else v


def first(pattern, text, flags=0):
    m = re.search(pattern, text, flags)
    return m.group(1).strip() if m else ""


def read_notice(text):
    """The fields NoticeReader reads, by pattern over the notice's text."""
    lines = text.splitlines()
    form = re.search(r"FORM\s+GST\s+(ASMT|DRC|REG|ADT|RFD|GSTR)\s*-?\s*(\d{1,2}[A-Z]?)\b", text, re.I) \
        or re.search(r"\b(ASMT|DRC|REG|ADT|RFD)\s*-\s*(\d{1,2}[A-Z]?)\b", text)
    form_type = ""
    if form:
        family, num = form.group(1).upper(), form.group(2).upper()
        form_type = family + "-" + (num if family == "GSTR" or len(num.rstrip("AB")) > 1 else "0" + num)
    issued = re.search(r"(?:dated|date of issue|date)\s*[:\-]?\s*" + DATE, text, re.I) or re.search(DATE, text)
    due = re.search(r"(?:on or before|not later than|due date|latest by|by)\s*[:\-]?\s*" + DATE, text, re.I)
    due_text = re.search(r"[^.\n]*(?:on or before|not later than|due date|within \d+ days)[^.\n]*", text, re.I)
    fy = re.search(r"(?:financial year|F\.?\s?Y\.?)\s*[:\-]?\s*" + FY, text, re.I) or re.search(FY, text)

    amounts = {}
    for kind in ("tax", "interest", "penalty"):
        m = re.search(r"^\s*(?:total\s+)?" + kind + r"\b[^\n]*?" + MONEY, text, re.I | re.M)
        amounts["amount_" + kind] = number(m.group(1)) if m else 0

    issues = []
    for line in lines:
        m = re.match(r"\s*(\d{1,2})[.)]\s+(.+)", line)
        figures = re.findall(MONEY, line)
        if not m or not figures:
            continue
        desc = re.sub(r"\s*" + FY + r"\s*$", "", re.split(r"\s{2,}|" + MONEY, m.group(2))[0].strip())
        period = re.search(FY, line)
        figures = [number(f) for f in figures] + [0, 0]
        issues.append({
            "description": desc,
            "period": f"{period.group(1)}-{period.group(2)}" if period else "",
            "amount_tax": figures[0], "amount_interest": figures[1], "amount_penalty": figures[2],
            "dept_working": "",
        })

    documents, listing = [], False
    for line in lines:
        if re.search(r"document|record", line, re.I) and re.search(r"produce|submit|furnish|provide", line, re.I):
            listing = True
            continue
        item = re.match(r"\s*(?:[-•*]|\(?[a-z]\)|\d{1,2}[.)])\s+(.+)", line)
        if listing and item and not re.search(MONEY, line):
            documents.append(item.group(1).strip())
        elif listing and line.strip() and documents:
            listing = False

    data = {
        "is_gst_notice": bool(re.search(GSTIN, text) or form_type) and "GST" in text.upper(),
        "form_type": form_type,
        "form_raw": form.group(0) if form else "",
        "reference_no": first(r"(?:reference|ref)\.?\s*(?:no|number)?\.?\s*[:\-]?\s*([A-Z0-9][A-Za-z0-9/\-]{4,})", text, re.I),
        "din": first(r"\bDIN\s*[:\-]?\s*([A-Z0-9]{10,})", text),
        "gstin": first("(" + GSTIN + ")", text),
        "taxpayer_name": first(r"(?:legal name|name of (?:the )?taxpayer|name)\s*[:\-]\s*([^\n]+?)(?:\s{2,}|$)", text, re.I | re.M),
        "issue_date": iso(issued) if issued else "",
        "due_date": iso(due) if due else "",
        "due_date_text": due_text.group(0).strip() if due_text else "",
        "section": first(r"(?:section|u/s)\s*(\d+[A-Z]?(?:\(\d+[A-Za-z]?\))*)", text, re.I),
        "tax_period": first(r"tax period\s*[:\-]\s*([^\n]+?)(?:\s{2,}|$)", text, re.I | re.M),
        "financial_year": f"{fy.group(1)}-{fy.group(2)}" if fy else "",
        "officer": first(r"(?:proper officer|officer)\s*[:\-]\s*([^\n]+?)(?:\s{2,}|$)", text, re.I | re.M),
        "summary": first(r"^\s*sub(?:ject)?\.?\s*[:\-]\s*([^\n]+)", text, re.I | re.M),
        **amounts,
        "issues": issues,
        "documents_requested": documents,
    }
    data["low_confidence_fields"] = [k for k in ("gstin", "reference_no", "issue_date", "due_date", "form_type",
                                                 "taxpayer_name", "amount_tax") if not data[k]]
    return data


def draft_reply(prompt):
    """One covering section and one section per issue found in the prompt."""
    notice = re.search(r"^Notice: (\S+) (\S*) dated (.*?), reply due", prompt, re.M)
    taxpayer = re.search(r"^Taxpayer: (.*?)(?: \(trade name .*\))?, GSTIN (\S+)", prompt, re.M)
    annexures = re.findall(r"^\[(E\d+)\] (.*) \(issue (\d+|all), (\w+)\)$", prompt, re.M)
    sections = [{
        "issue": None, "key": "cover", "title": "Covering reply", "evidence": [],
        "text": "With reference to the notice" + (f" {notice.group(1)} {notice.group(2)}".rstrip() if notice else "")
                + (f" dated {notice.group(3)}" if notice and notice.group(3) else "")
                + (f" issued to {taxpayer.group(1)} (GSTIN {taxpayer.group(2)})" if taxpayer else "")
                + ", we submit our reply on each issue below, with the annexures relied upon.",
    }]
    open_points = []
    for block in re.finditer(r"^Issue (\d+): (.*)\n((?:  .*\n?)*)", prompt, re.M):
        seq, desc, detail = int(block.group(1)), block.group(2).strip(), block.group(3)
        tax = first(r"tax (₹\d+(?:,\d+)*)", detail)
        position = first(r"Our position: (.*)", detail)
        returns = first(r"Returns: (.*)", detail)
        cited = [a for a in annexures if a[2] in (str(seq), "all") and a[3] in ("provided", "computed")]
        text = f"The notice raises: {desc}" + (f", with tax of {tax}." if tax else ".")
        if position.startswith("none yet") or not position:
            text += " The taxpayer is examining this point and will make a further submission."
            open_points.append(f"Issue {seq}: decide the position on {desc}.")
        else:
            text += f" Our position: {position}."
        if returns:
            text += " As per the returns filed: " + returns
        if cited:
            text += " We rely on " + ", ".join(f"{a[0]} ({a[1]})" for a in cited) + "."
        sections.append({"issue": seq, "key": f"issue-{seq}", "title": f"Issue {seq} - {desc}", "text": text,
                         "evidence": [a[0] for a in cited]})
    open_points += [f"{a[0]} ({a[1]}) has not been received from the client." for a in annexures if a[3] == "missing"]
    return {"sections": sections, "open_points": open_points}


class Handler(JsonHandler):
    def do_POST(self):
        global pages_read
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        path = self.path.split("?", 1)[0]
        if path not in ("/v1/extract-notice", "/v1/draft-reply"):
            return self.send_json(404, {"success": False, "errorMessage": f"No such address: {path}"})
        token = (self.headers.get("Authorization") or "").partition("Bearer ")[2].strip()
        if not token:
            return self.send_json(401, {"success": False, "errorMessage": "A licence token is needed (Bearer)."})
        if path == "/v1/draft-reply":
            prompt = json.loads(body or b"{}").get("prompt") or ""
            return self.send_json(200, {"success": True, "model": MODEL, "draft": draft_reply(prompt)})

        message = email.message_from_bytes(
            b"Content-Type: " + self.headers.get("Content-Type", "").encode() + b"\r\n\r\n" + body,
            policy=email.policy.HTTP)
        upload = next((p for p in message.iter_parts() if p.get_param("name", header="content-disposition") == "file"), None) \
            if message.is_multipart() else None
        if upload is None:
            return self.send_json(400, {"success": False, "errorMessage": "Send the notice as the multipart field 'file'."})
        with tempfile.NamedTemporaryFile(suffix=".pdf") as f:
            f.write(upload.get_payload(decode=True) or b"")
            f.flush()
            out = subprocess.run(["pdftotext", "-layout", f.name, "-"], capture_output=True, text=True)
        if out.returncode != 0 or not out.stdout.strip():
            return self.send_json(422, {"success": False,
                                        "errorMessage": "This stand-in reads only PDFs with a text layer."})
        pages = max(1, out.stdout.count("\f"))
        pages_read += pages
        self.send_json(200, {"success": True, "model": MODEL, "pages": pages, "data": read_notice(out.stdout),
                             "quota": {"used": pages_read, "limit": QUOTA_LIMIT}})

    def log_message(self, fmt, *args):
        sys.stderr.write("ocr: " + fmt % args + "\n")


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
