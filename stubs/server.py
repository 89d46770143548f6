"""Stand-in for the launcher's servers (api, api-test and client .launcher.example) on 127.0.0.1, ports 80 and 443.
It serves the package that stubs/start builds, the resource config computed from that package on each request,
a small login page, and records each reported step in steps.log. Usage: server.py DIR (DIR holds pxr.zip and the certificate)."""
import hashlib, http.server, os, ssl, sys, threading, urllib.parse

DIR = sys.argv[1]
PACKAGE = os.path.join(DIR, "pxr.zip")
PAGE = b"""<html><body>
<button onclick="window.external.AppLogin(JSON.stringify({uid: document.getElementById('uid').value, token: 'token-' + Date.now()}))">login</button>
<input id="uid" value="42"> <a href="http://client.launcher.example/client/" target="_blank">help</a>
</body></html>"""


class Handler(http.server.BaseHTTPRequestHandler):
    def answer(self, body, content_type):
        self.send_response(200)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urllib.parse.urlparse(self.path)
        if url.path == "/v1/downloader/config":
            data = open(PACKAGE, "rb").read()
            config = '{"data":{"down_url":"https://api.launcher.example/pxr.zip","pack_size":%d,"md5":"%s"}}'
            self.answer((config % (len(data), hashlib.md5(data).hexdigest())).encode(), "application/json")
        elif url.path == "/pxr.zip":
            self.answer(open(PACKAGE, "rb").read(), "application/zip")
        elif url.path == "/client/":
            self.answer(PAGE, "text/html; charset=utf-8")
        elif url.path == "/v1/nginx/reportStep":
            with open(os.path.join(DIR, "steps.log"), "a") as log:
                log.write(urllib.parse.parse_qs(url.query)["step"][0] + "\n")
            self.answer(b'{"code":0}', "application/json")
        else:
            self.send_error(404)


https = http.server.ThreadingHTTPServer(("127.0.0.1", 443), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(os.path.join(DIR, "launcher.crt"), os.path.join(DIR, "launcher.key"))
https.socket = context.wrap_socket(https.socket, server_side=True)
threading.Thread(target=https.serve_forever, daemon=True).start()
http.server.ThreadingHTTPServer(("127.0.0.1", 80), Handler).serve_forever()
