#!/usr/bin/env python3
"""Stand-in for the update feed server: serves the feed file it is given at
https://localhost:PORT/feed.json with the certificate made by stubs/certs/setup.sh.
Usage: server.py FEED_FILE [PORT], 8443 by default. The file is read anew on every request."""
import http.server, os, sys

sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "certs"))
from https_server import serve
feed = sys.argv[1]

class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path != "/feed.json":
            self.send_error(404)
            return
        with open(feed, "rb") as f:
            data = f.read()
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

port = int(sys.argv[2]) if len(sys.argv) > 2 else 8443
serve(Handler, "localhost", port, f"update feed stand-in on https://localhost:{port}/feed.json serving {feed}")
