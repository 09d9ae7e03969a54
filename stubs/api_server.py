#!/usr/bin/env python3
"""Stand-in for the product's API server, used by the tests and for trying the program.
Serves the three calls APIHelper makes, from api_data.json, on 127.0.0.1:5080 until stopped."""
import json, os, uuid
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs

DATA = json.load(open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "api_data.json")))
tokens, audit = set(), []


class Handler(BaseHTTPRequestHandler):
    def answer(self, code, obj):
        body = json.dumps(obj).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        raw = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode()
        if self.path == "/sellerixToken":
            form = {k: v[0] for k, v in parse_qs(raw).items()}
            user = form.get("username")
            if form.get("grant_type") != "password" or user not in DATA["users"] or DATA["users"][user] != form.get("password"):
                return self.answer(400, {"error": "invalid_grant"})
            token = uuid.uuid4().hex
            tokens.add(token)
            return self.answer(200, {"access_token": token})
        auth = self.headers.get("Authorization", "").split(" ", 1)
        if len(auth) != 2 or auth[0].lower() != "bearer" or auth[1] not in tokens:
            return self.answer(401, {"Message": "Authorization has been denied for this request."})
        req = json.loads(raw)
        if self.path == "/api/ServiceDetails/GetServiceDetailsFromSession":
            return self.answer(200, {"Result": DATA["sessions"].get(req.get("ServiceSessionId"))})
        if self.path == "/api/ServiceDetails/SetSessionCommandLog":
            audit.append({k: req.get(k) for k in ("ServiceSessionId", "CommandResponse", "CommandType")})
            print(f"audit {len(audit)}: session {req.get('ServiceSessionId')}: {req.get('CommandType')}", flush=True)
            return self.answer(200, {"Result": len(audit)})
        self.answer(404, {"Message": "No resource found."})

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", 5080), Handler).serve_forever()
