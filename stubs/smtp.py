#!/usr/bin/env python3
"""Stand-in for the practice's SMTP server (practice.json Smtp), for runs and tests on this machine.

Debian's python3-aiosmtpd on 127.0.0.1: a plain connection, no TLS offered. A sender may log in
(AUTH PLAIN or LOGIN, as a user:password line of stubs/smtp.passwd; any other login is refused
with 535) or send without a login. Each message is written as it arrived, as an .eml file, to the
folder given. Usage: smtp.py PORT FOLDER
"""
import asyncio
import os
import sys
import time

from aiosmtpd.smtp import SMTP, AuthResult, LoginPassword


class SaveToFolder:
    def __init__(self, folder):
        self.folder = folder
        self.count = 0

    async def handle_DATA(self, server, session, envelope):
        self.count += 1
        name = "%s-%04d.eml" % (time.strftime("%Y%m%d-%H%M%S"), self.count)
        tmp = os.path.join(self.folder, "." + name)
        with open(tmp, "wb") as f:
            f.write(envelope.original_content or envelope.content)
        os.replace(tmp, os.path.join(self.folder, name))  # a reader never sees half a file
        login = session.auth_data.login.decode() if isinstance(session.auth_data, LoginPassword) else "-"
        print("mail %s from %s to %s (login %s)" % (name, envelope.mail_from, ", ".join(envelope.rcpt_tos), login), flush=True)
        return "250 Message accepted for delivery as " + name


with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "smtp.passwd"), encoding="utf-8") as f:
    LOGINS = {tuple(line.rstrip("\n").split(":", 1)) for line in f if ":" in line}


def authenticator(server, session, envelope, mechanism, auth_data):
    ok = isinstance(auth_data, LoginPassword) and (auth_data.login.decode(), auth_data.password.decode()) in LOGINS
    return AuthResult(success=ok, handled=False, auth_data=auth_data)


def main():
    port, folder = int(sys.argv[1]), sys.argv[2]
    os.makedirs(folder, exist_ok=True)
    handler = SaveToFolder(folder)
    loop = asyncio.new_event_loop()
    server = loop.run_until_complete(loop.create_server(
        lambda: SMTP(handler, authenticator=authenticator, auth_require_tls=False, hostname="localhost"),
        "127.0.0.1", port))
    print("SMTP on 127.0.0.1:%d, mail to %s" % (port, folder), flush=True)
    loop.run_until_complete(server.serve_forever())


if __name__ == "__main__":
    main()
