# A stand-in for the studio website, for runs and tests on this machine: it answers the /api/
# path the app itself calls (/api/ai/status) and echoes the method, path, headers and body of any
# other request as JSON, so the app's /api/ forward can be seen to carry them.
# Usage: python3 stubs/studio/server.py [port]   (then NORBEVIO_WEB_BASE=http://127.0.0.1:port)
import json, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

class Studio(BaseHTTPRequestHandler):
    def answer(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode("utf-8", "replace")
        if self.path == "/api/ai/status":
            reply = {"available": True}
        else:
            reply = {"method": self.command, "path": self.path, "headers": dict(self.headers), "body": body}
        data = json.dumps(reply).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.send_header("X-Norbevio-Allowance", "100")
        self.send_header("Set-Cookie", "studio=1")
        self.end_headers()
        self.wfile.write(data)

    do_GET = do_POST = do_PUT = do_DELETE = answer

ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8081), Studio).serve_forever()
