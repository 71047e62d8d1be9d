"""Serves a request handler over HTTPS with the stand-ins' certificate made by setup.sh."""
import http.server, os, ssl

OUT = os.path.join(os.path.dirname(os.path.abspath(__file__)), "out")


def serve(handler, host, port, what):
    server = http.server.ThreadingHTTPServer((host, port), handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(OUT, "server.crt"), os.path.join(OUT, "server.key"))
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print(what, flush=True)
    server.serve_forever()
