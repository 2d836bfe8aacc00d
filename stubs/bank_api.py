"""Stand-in for the astroBank payments API (IBM API Connect style), which cannot be had here.

A small HTTP server on 127.0.0.1 that keeps its payments in memory:
  POST /token                 form grant_type, client_id, client_secret, scope, username, password
  POST /payments              JSON payment, needs the bearer token and X-IBM-Client-Id
  POST /payments/<id>/submit  PENDING AUTHORIZATION -> PENDING EXECUTION
  GET  /payments/<id>         on or after ExecutionDateOfPayment a submitted payment is EXECUTED
                              when the creditor IBAN passes the ISO 13616 mod-97 check, else FAILED
Usage: bank_api.py PORT CLIENT_ID CLIENT_SECRET USERNAME PASSWORD
"""
import datetime, json, re, sys, threading, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs

PORT, CLIENT_ID, CLIENT_SECRET, USERNAME, PASSWORD = sys.argv[1:6]
tokens, payments, lock = set(), {}, threading.Lock()


def iban_valid(iban):
    iban = (iban or "").replace(" ", "").upper()
    if not re.fullmatch(r"[A-Z]{2}[0-9]{2}[A-Z0-9]{11,30}", iban):
        return False
    digits = "".join(str(int(c, 36)) for c in iban[4:] + iban[:4])
    return int(digits) % 97 == 1


class Bank(BaseHTTPRequestHandler):
    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def read_body(self):
        return self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode()

    def authorized(self):
        auth = self.headers.get("Authorization", "").split(" ")
        return len(auth) == 2 and auth[0] == "Bearer" and auth[1] in tokens and self.headers.get("X-IBM-Client-Id") == CLIENT_ID

    def payment_answer(self, payment):
        self.answer(200, {"PaymentId": payment["PaymentId"], "PaymentStatus": payment["PaymentStatus"]})

    def do_POST(self):
        body = self.read_body()
        if self.path == "/token":
            form = {k: v[0] for k, v in parse_qs(body).items()}
            if (form.get("grant_type"), form.get("client_id"), form.get("client_secret"), form.get("username"), form.get("password")) != ("password", CLIENT_ID, CLIENT_SECRET, USERNAME, PASSWORD) or not form.get("scope"):
                return self.answer(401, {"error": "invalid_client"})
            token = uuid.uuid4().hex
            with lock:
                tokens.add(token)
            return self.answer(200, {"access_token": token, "token_type": "Bearer", "expires_in": 3600, "scope": form["scope"]})
        if not self.authorized():
            return self.answer(401, {"error": "unauthorized"})
        if self.path == "/payments":
            try:
                request = json.loads(body)
                amount = float(request["TransferAmount"])
                execution = datetime.date.fromisoformat(request["ExecutionDateOfPayment"])
            except (ValueError, KeyError, TypeError) as e:
                return self.answer(400, {"error": "malformed payment: %s" % e})
            missing = [f for f in ("DebitAccountNumber", "BeneficiaryAccount", "BeneficiaryName", "Currency") if not request.get(f)]
            if missing or amount <= 0:
                return self.answer(400, {"error": "payment refused", "missing": missing, "amount": amount})
            payment = {"PaymentId": uuid.uuid4().hex[:16].upper(), "PaymentStatus": "PENDING AUTHORIZATION", "Execution": execution, "Creditor": request["BeneficiaryAccount"]}
            with lock:
                payments[payment["PaymentId"]] = payment
            return self.payment_answer(payment)
        match = re.fullmatch(r"/payments/([^/]+)/submit", self.path)
        payment = payments.get(match.group(1)) if match else None
        if payment is None:
            return self.answer(404, {"error": "no such payment"})
        with lock:
            if payment["PaymentStatus"] == "PENDING AUTHORIZATION":
                payment["PaymentStatus"] = "PENDING EXECUTION"
        self.payment_answer(payment)

    def do_GET(self):
        match = re.fullmatch(r"/payments/([^/]+)", self.path)
        if not self.authorized():
            return self.answer(401, {"error": "unauthorized"})
        payment = payments.get(match.group(1)) if match else None
        if payment is None:
            return self.answer(404, {"error": "no such payment"})
        with lock:
            if payment["PaymentStatus"] == "PENDING EXECUTION" and datetime.date.today() >= payment["Execution"]:
                payment["PaymentStatus"] = "EXECUTED" if iban_valid(payment["Creditor"]) else "FAILED"
        self.payment_answer(payment)


ThreadingHTTPServer(("127.0.0.1", int(PORT)), Bank).serve_forever()
