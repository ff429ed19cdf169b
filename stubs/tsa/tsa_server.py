#!/usr/bin/env python3
"""Zástupný TSA server (RFC 3161) pro zkoušení časového razítka Podepisovače PDF.

Není to skutečná časová autorita: na 127.0.0.1 přijímá TimeStampReq (POST, application/timestamp-query)
a odpověď vytvoří `openssl ts -reply` s klíčem a certifikátem TSA, které si server při prvním startu
sám vytvoří ve složce stavu (tsa.pem je certifikát, kterým se razítka ověří).

Použití: python3 stubs/tsa/tsa_server.py [PORT] [SLOŽKA_STAVU]   (výchozí 3161 a $TMPDIR/podepisovac-tsa)
V programu pak TSA URL: http://127.0.0.1:PORT/
"""
import os
import subprocess
import sys
import tempfile
from http.server import BaseHTTPRequestHandler, HTTPServer

CONFIG = os.path.join(os.path.dirname(os.path.abspath(__file__)), "tsa.cnf")
port = int(sys.argv[1]) if len(sys.argv) > 1 else 3161
state = os.path.abspath(sys.argv[2] if len(sys.argv) > 2 else os.path.join(tempfile.gettempdir(), "podepisovac-tsa"))


def openssl(*args):
    subprocess.run(["openssl", *args], cwd=state, capture_output=True, check=True)


os.makedirs(state, exist_ok=True)
if not os.path.exists(os.path.join(state, "tsa.pem")):
    openssl("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-subj", "/CN=Zastupna TSA", "-days", "3650",
            "-addext", "extendedKeyUsage=critical,timeStamping", "-keyout", "tsakey.pem", "-out", "tsa.pem")
    with open(os.path.join(state, "serial"), "w") as f:
        f.write("01\n")


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        with open(os.path.join(state, "request.tsq"), "wb") as f:
            f.write(self.rfile.read(int(self.headers.get("Content-Length", 0))))
        try:
            openssl("ts", "-reply", "-config", CONFIG, "-queryfile", "request.tsq",
                    "-signer", "tsa.pem", "-inkey", "tsakey.pem", "-out", "reply.tsr")
        except subprocess.CalledProcessError as e:
            self.send_error(400, e.stderr.decode(errors="replace").strip().splitlines()[-1])
            return
        with open(os.path.join(state, "reply.tsr"), "rb") as f:
            reply = f.read()
        self.send_response(200)
        self.send_header("Content-Type", "application/timestamp-reply")
        self.send_header("Content-Length", str(len(reply)))
        self.end_headers()
        self.wfile.write(reply)


server = HTTPServer(("127.0.0.1", port), Handler)
print(f"TSA naslouchá na http://127.0.0.1:{port}/ (certifikát {state}/tsa.pem)", flush=True)
server.serve_forever()
