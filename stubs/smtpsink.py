# Stand-in for the e-mail provider (SMTP server) GestMail sends through: accepts every message
# and keeps it as one .eml file in GEOCAMPUS_MAIL_DIR. No TLS, no AUTH.
# Usage: python3 smtpsink.py [port]   (listens on 127.0.0.1, port 2525 by default)
import itertools
import os
import socketserver
import sys
import time

MAIL_DIR = os.environ.get("GEOCAMPUS_MAIL_DIR", "/tmp/geocampus/mail")
COUNTER = itertools.count(1)


def save(message):
    """Writes the message under a temporary name first, so a reader never sees half a file."""
    os.makedirs(MAIL_DIR, exist_ok=True)
    name = "%s-%06d-%d" % (time.strftime("%Y%m%d-%H%M%S"), time.time_ns() // 1000 % 1000000, next(COUNTER))
    tmp = os.path.join(MAIL_DIR, "." + name + ".tmp")
    with open(tmp, "wb") as f:
        f.write(message)
    os.replace(tmp, os.path.join(MAIL_DIR, name + ".eml"))
    return name


class SmtpHandler(socketserver.StreamRequestHandler):
    def reply(self, line):
        self.wfile.write(line.encode("ascii") + b"\r\n")

    def handle(self):
        self.reply("220 localhost GeoCampus SMTP ready")
        sender, recipients = None, []
        while True:
            line = self.rfile.readline()
            if not line:
                return
            cmd = line.decode("utf-8", "replace").strip()
            verb = cmd[:4].upper()
            if verb == "EHLO":
                self.reply("250-localhost")
                self.reply("250-8BITMIME")
                self.reply("250 SIZE 10485760")
            elif verb == "HELO":
                self.reply("250 localhost")
            elif verb == "MAIL":
                sender, recipients = (cmd[10:].split() or [""])[0], []
                self.reply("250 OK")
            elif verb == "RCPT":
                if sender is None:
                    self.reply("503 MAIL first")
                else:
                    recipients.append((cmd[8:].split() or [""])[0])
                    self.reply("250 OK")
            elif verb == "DATA":
                if not recipients:
                    self.reply("503 RCPT first")
                    continue
                self.reply("354 End data with <CR><LF>.<CR><LF>")
                lines = []
                while True:
                    data = self.rfile.readline()
                    if not data:
                        return
                    if data in (b".\r\n", b".\n"):
                        break
                    if data.startswith(b".."):
                        data = data[1:]  # dot-unstuffing
                    lines.append(data)
                name = save(b"".join(lines))
                print("mail %s from %s to %s" % (name, sender, ", ".join(recipients)), flush=True)
                sender, recipients = None, []
                self.reply("250 OK queued as " + name)
            elif verb == "RSET":
                sender, recipients = None, []
                self.reply("250 OK")
            elif verb == "NOOP":
                self.reply("250 OK")
            elif verb == "QUIT":
                self.reply("221 Bye")
                return
            else:
                self.reply("502 Command not implemented")


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 2525
    os.makedirs(MAIL_DIR, exist_ok=True)
    print("SMTP sink on 127.0.0.1:%d, mails in %s" % (port, MAIL_DIR), flush=True)
    Server(("127.0.0.1", port), SmtpHandler).serve_forever()
