#!/usr/bin/env python3
"""Stand-in for the licence server at https://license.example (reached through the hosts entry and
certificate made by stubs/certs/setup.sh). It always refuses: every key is refused and no free
automatic capture is left. Usage: server.py [port], 443 by default."""
import http.server, json, os, sys

sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "certs"))
from https_server import serve

class Handler(http.server.BaseHTTPRequestHandler):
    def answer(self, status, body, kind="application/json; charset=utf-8"):
        data = body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path == "/api/license":
            self.answer(403, json.dumps({"error": "このライセンスキーは登録されていません。マイページでキーを確認してください。"}))
        elif self.path == "/api/free":
            self.answer(403, json.dumps({"error": "無料の自動撮影は残っていません。", "remaining": 0}))
        else:
            self.answer(404, json.dumps({"error": "Not found"}))

    def do_GET(self):
        if self.path == "/account":
            self.answer(200, "<!doctype html><meta charset='utf-8'><title>ScrollShot</title><p>ライセンスサーバーのスタンドインです。購入・試用はできません。</p>", "text/html; charset=utf-8")
        else:
            self.answer(404, json.dumps({"error": "Not found"}))

port = int(sys.argv[1]) if len(sys.argv) > 1 else 443
serve(Handler, "license.example", port, f"license server stand-in on https://license.example:{port}")
