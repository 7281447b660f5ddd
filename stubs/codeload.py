# Stand-in for GitHub's archive host (codeload.github.com), which can't be reached here.
# python3 stubs/codeload.py ROOT PORT: on 127.0.0.1:PORT, GET /<owner>/<repo>/zip/refs/heads/<branch>
# answers a zip of the folder ROOT/<owner>/<repo>/, made at request time, every entry under
# <repo>-<branch>/ as GitHub lays its archives out; 404 when there is no such folder.
# It also stands in for the proxy of data/proxy.txt: a proxied request (GET http://host/<owner>/...) is answered
# by the same rule. Started with a third argument USER:PASS, it answers a proxied request that lacks
# "Proxy-Authorization: Basic" with those credentials by 407 and a Basic challenge.
import base64, io, os, re, sys, zipfile
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import urlsplit

ROOT, PORT = sys.argv[1], int(sys.argv[2])
AUTH = len(sys.argv) > 3 and "Basic " + base64.b64encode(sys.argv[3].encode()).decode()


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if AUTH and self.path.startswith("http") and self.headers["Proxy-Authorization"] != AUTH:
            self.send_response(407)
            self.send_header("Proxy-Authenticate", 'Basic realm="codeload"')
            self.send_header("Content-Length", "0")
            return self.end_headers()
        m = re.fullmatch(r"/([^/]+)/([^/]+)/zip/refs/heads/([^/]+)", urlsplit(self.path).path)
        folder = m and os.path.join(ROOT, m[1], m[2])
        if not folder or not os.path.isdir(folder):
            return self.send_error(404)
        data = io.BytesIO()
        with zipfile.ZipFile(data, "w") as zip:
            for dir, _, files in os.walk(folder):
                for name in files:
                    path = os.path.join(dir, name)
                    zip.write(path, m[2] + "-" + m[3] + "/" + os.path.relpath(path, folder))
        body = data.getvalue()
        self.send_response(200)
        self.send_header("Content-Type", "application/zip")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
