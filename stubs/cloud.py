#!/usr/bin/env python3
"""Stand-in for the cloud service of remote printing, on 127.0.0.1: python3 stubs/cloud.py PORT FOLDER.
FOLDER/SCOPE/key registers SCOPE with its receiver key (delete it to revoke the key); each file in FOLDER/SCOPE/jobs/
is a queued job {"job","printer","profile","html"}, handed out once, oldest first; FOLDER/SCOPE/receipts gets a line
a receipt."""
import os, re, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

class Cloud(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        route = re.fullmatch(r"/remote-print/station/([^/.]+)/(poll|receipt)", self.path)
        try:
            folder = os.path.join(sys.argv[2], route.group(1))
            with open(os.path.join(folder, "key")) as f:
                key = f.read().strip()
        except (AttributeError, OSError):  # no such route, or no key registered for the scope
            key = None
        if key is None or self.headers.get("X-IxmeTec-Receiver") != key:
            return self.answer(403, b"")
        try:
            if route.group(2) == "receipt":
                with open(os.path.join(folder, "receipts"), "ab") as f:
                    f.write(body + b"\n")
                return self.answer(200, b"{}")
            queue = os.path.join(folder, "jobs")
            names = sorted(os.listdir(queue), key=lambda n: (os.path.getmtime(os.path.join(queue, n)), n)) if os.path.isdir(queue) else []
            job = b'{"job":""}'
            if names:
                with open(os.path.join(queue, names[0]), "rb") as f:
                    job = f.read()
                os.remove(os.path.join(queue, names[0]))
            self.answer(200, job)
        except OSError:
            self.answer(500, b"")

    def answer(self, status, body):
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Cloud).serve_forever()
