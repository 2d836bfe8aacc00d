"""Stand-in for the SMS gateway, which cannot be had here.

A small HTTP server on 127.0.0.1: GET /sms?username=&password=&from=&to=&text= answers OK and
appends "to<TAB>from<TAB>text" as one line to OUTBOX when the user name and password match.
Usage: sms_gateway.py PORT USERNAME PASSWORD OUTBOX
"""
import sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

PORT, USERNAME, PASSWORD, OUTBOX = sys.argv[1:5]
lock = threading.Lock()


class Gateway(BaseHTTPRequestHandler):
    def answer(self, status, text):
        self.send_response(status)
        self.send_header("Content-Length", str(len(text)))
        self.end_headers()
        self.wfile.write(text.encode())

    def do_GET(self):
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        if url.path != "/sms":
            return self.answer(404, "NOT FOUND")
        if (query.get("username"), query.get("password")) != (USERNAME, PASSWORD):
            return self.answer(401, "AUTHENTICATION FAILED")
        if not query.get("to") or not query.get("text"):
            return self.answer(400, "MISSING NUMBER OR TEXT")
        with lock, open(OUTBOX, "a", encoding="utf-8") as outbox:
            outbox.write("%s\t%s\t%s\n" % (query["to"], query.get("from", ""), query["text"].replace("\n", " ")))
        self.answer(200, "OK")


ThreadingHTTPServer(("127.0.0.1", int(PORT)), Gateway).serve_forever()
