#!/usr/bin/env python3
"""Stand-in for the vendor's server (licences, trials, billing, legal acceptance, reviews and
referrals), which the program calls at the config's api.base_url and which can't be had here.

It grants nothing and takes no payment: every licence, trial, recovery and move request is
refused, billing answers unpaid, the legal-acceptance sync is accepted. Answers come in the form
the clients read (src/Services/EntitlementClient.cs, BillingClient.cs, CloudLicenseClient.cs):
HTTP 200 with {"ok": false, "error": <code>}, because the clients take any other status as "no
answer" (a network failure), not as a refusal.

    python3 stubs/vendor-server/server.py [port]     # 127.0.0.1 only; port 8787 by default

For tests only, and called by nothing in the program: POST /__stub/answers with a JSON object
{"/v1/some/path": {"status": 200, "body": {...}}, ...} sets the answer of those paths for the
calls after it; DELETE /__stub/answers puts the refusals back; GET /__stub/calls lists the calls
received so far ({"path", "body"}).
"""
import base64
import binascii
import json
import re
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def refused(error):
    return 200, {"ok": False, "error": error}


# Updates and support (src/Services/UpdateService.cs, SupportClient.cs, SupportInboxClient.cs).
# The support form's limits, checked again as the real server would.
SUPPORT_MAX_ATTACHMENTS = 6
SUPPORT_MAX_ATTACHMENT_BYTES = 10000000
SUPPORT_MAX_BODY_CHARS = 8000
SUPPORT_EMAIL = re.compile(r"^[^@\s]+@[^@\s.]+(\.[^@\s.]+)+$")
support_tickets = []  # the requests received, kept for the run


def update_feed(body, headers):
    """GET feed: the running version, read from the client's "GarriRa/1.3.2" user agent, so no
    newer version is offered (a test offers one through /__stub/answers)."""
    agent = (headers.get("User-Agent") or "").split()
    version = agent[0].split("/", 1)[1] if agent and "/" in agent[0] else "0.0.0"
    return 200, {"version": version}


def support_ticket(body, headers):
    """A bug report or feature request: refused for a missing or too long text, a malformed
    address, more than six attachments, one over 10 MB, or a bug report without a screenshot;
    otherwise kept, with its id back."""
    if not isinstance(body, dict):
        return refused("bad_request")
    text = body.get("body") or ""
    if not text.strip():
        return refused("body_required")
    if len(text) > SUPPORT_MAX_BODY_CHARS:
        return refused("body_too_long")
    email = body.get("email") or ""
    if len(email) > 254 or not SUPPORT_EMAIL.match(email):
        return refused("invalid_email")
    attachments = body.get("attachments") or []
    if len(attachments) > SUPPORT_MAX_ATTACHMENTS:
        return refused("too_many_attachments")
    for attachment in attachments:
        try:
            size = len(base64.b64decode(attachment.get("data") or "", validate=True))
        except (binascii.Error, ValueError, AttributeError):
            return refused("bad_attachment")
        if size > SUPPORT_MAX_ATTACHMENT_BYTES:
            return refused("attachment_too_large")
    if body.get("type") == "bug" and not any(a.get("kind") == "screenshot" for a in attachments):
        return refused("screenshot_required")
    with lock:
        support_tickets.append(body)
        ticket_id = "T-%05d" % len(support_tickets)
    return 200, {"ok": True, "ticket_id": ticket_id}


# GET path -> answer, as in ROUTES.
GET_ROUTES = {
    "/updates/latest.json": update_feed,
}

# POST path -> (status, JSON body), or a function (body, headers) -> (status, JSON body). Later
# stand-ins for this server add their rows here.
ROUTES = {
    # Licence and trial (EntitlementClient, CloudLicenseClient): "entitlement_disabled" is the
    # server's plain refusal; the client shows it as "license_denied".
    "/v1/entitlement/recover-device": refused("entitlement_disabled"),
    "/v1/entitlement/resolve": refused("entitlement_disabled"),
    "/v1/entitlement/trial-check": refused("entitlement_disabled"),
    "/v1/entitlement/trial-start": refused("entitlement_disabled"),
    "/v1/entitlement/trial-extend": refused("entitlement_disabled"),
    "/v1/license/activate": refused("invalid_entitlement"),
    # Moving a subscription to this device.
    "/v1/entitlement/move/request-code": refused("move_refused"),
    "/v1/entitlement/move/complete": refused("code_invalid"),
    # Billing: nothing is paid, and no checkout or portal is opened.
    "/v1/billing/checkout-session": refused("billing_disabled"),
    "/v1/billing/sync-subscription": refused("no_active_subscription"),
    "/v1/billing/portal-session": refused("no_stripe_customer"),
    # Legal acceptance is recorded.
    "/v1/legal/acceptance": (200, {"ok": True}),
    # Reviews and referrals: nothing to rate or refer without a paid licence.
    "/v1/reviews/me": refused("not_paid"),
    "/v1/reviews": refused("not_paid"),
    "/v1/referral/me": refused("not_found"),
    "/v1/referral/claim": refused("not_found"),
    # Support: requests are checked and kept; the inbox holds no replies.
    "/v1/support/tickets": support_ticket,
    "/v1/support/inbox": (200, {"ok": True, "items": []}),
}

CONTROL = "/__stub/answers"
CALLS = "/__stub/calls"

lock = threading.Lock()
overrides = {}  # path -> (status, body), set only through CONTROL
calls = []


class Handler(BaseHTTPRequestHandler):
    # HTTP/1.1 answers the .NET client's "Expect: 100-continue" at once.
    protocol_version = "HTTP/1.1"

    def _read_body(self):
        # The clients' JSON bodies have no known length, so they may come chunked.
        if "chunked" in (self.headers.get("Transfer-Encoding") or "").lower():
            raw = b""
            while True:
                size = int(self.rfile.readline().split(b";", 1)[0].strip() or b"0", 16)
                if size == 0:
                    while self.rfile.readline() not in (b"\r\n", b"\n", b""):
                        pass
                    return raw
                raw += self.rfile.read(size)
                self.rfile.readline()
        length = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(length) if length else b""

    def _read_json(self):
        raw = self._read_body()
        try:
            return json.loads(raw.decode("utf-8")) if raw else None
        except ValueError:
            return raw.decode("utf-8", "replace")

    def _send(self, status, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        path = self.path.split("?", 1)[0]
        body = self._read_json()
        if path == CONTROL:
            if not isinstance(body, dict):
                return self._send(400, {"ok": False, "error": "expected a JSON object"})
            with lock:
                for route, answer in body.items():
                    overrides[route] = (int(answer.get("status", 200)), answer.get("body"))
            return self._send(200, {"ok": True})
        with lock:
            calls.append({"path": path, "body": body})
            answer = overrides.get(path) or ROUTES.get(path)
        if answer is None:
            return self._send(404, {"ok": False, "error": "not_found"})
        if callable(answer):
            answer = answer(body, self.headers)
        self._send(*answer)

    def do_DELETE(self):
        if self.path == CONTROL:
            with lock:
                overrides.clear()
                calls.clear()
            return self._send(200, {"ok": True})
        self._send(404, {"ok": False, "error": "not_found"})

    def do_GET(self):
        if self.path == CALLS:
            with lock:
                return self._send(200, list(calls))
        path = self.path.split("?", 1)[0]
        with lock:
            answer = overrides.get(path) or GET_ROUTES.get(path)
            if answer is not None:
                calls.append({"path": path, "body": None})
        if answer is None:
            return self._send(404, {"ok": False, "error": "not_found"})
        if callable(answer):
            answer = answer(None, self.headers)
        self._send(*answer)

    def log_message(self, fmt, *args):
        sys.stderr.write("vendor-server: %s\n" % (fmt % args))


def main():
    import ai_routes  # the cloud AI endpoints, beside this file
    ai_routes.install(sys.modules[__name__])
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8787
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print("vendor-server stand-in on http://127.0.0.1:%d" % server.server_address[1], flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
