#!/usr/bin/env python3
"""STAND-IN for the maker's licence server, which can't be had here: answers every activation, renewal and
trial registration with a refusal and its reason. Listens on 127.0.0.1 only.
Usage: python3 server.py [port]   (default 8765); the program's setting LicenseServer points at it."""
import json, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

REASONS = {
    "/activate": "Лицензният сървър отказва активирането: този сървър е заместител и не издава лицензи.",
    "/renew": "Лицензният сървър отказва подновяването: за тази инсталация няма издаден лиценз.",
    "/register-demo": "Лицензният сървър отказва регистрацията на пробния срок: този сървър е заместител и не регистрира инсталации.",
}


class Refuse(BaseHTTPRequestHandler):
    def log_message(self, *args):
        pass

    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        reason = REASONS.get(self.path.rstrip("/"), "Непозната заявка към лицензния сървър.")
        body = json.dumps({"ok": False, "message": reason}, ensure_ascii=False).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8765), Refuse).serve_forever()
