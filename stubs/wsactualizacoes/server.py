#!/usr/bin/env python3
"""Stand-in for the maker's update web service (WSActualizacoes.asmx).

Used by tests and the local start in place of the real update server, which
is not available. SOAP 1.1 over HTTP, document/literal wrapped, namespace
http://tempuri.org/. Answers:
  GetDVersions(aplicacao, versaoBD) -> string[]  versions of `aplicacao` whose
                                       required database version <= versaoBD
  VerAplic(aplicacao, versao)       -> string    download address, "" if unknown
Anything else gets a SOAP Fault (HTTP 500).

Data: CSV with header application,version,db_version,url (default:
packages.csv beside this file).

Usage: python3 server.py --host 127.0.0.1 --port PORT [--data FILE]
--port 0 picks a free port; the first stdout line is "PORT <n>".
"""
import argparse
import csv
import os
import re
import sys
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from xml.sax.saxutils import escape

SOAP_NS = "http://schemas.xmlsoap.org/soap/envelope/"
TNS = "http://tempuri.org/"
PACKAGES = []


def load(path):
    with open(path, newline="", encoding="utf-8") as f:
        return [{k: (v or "").strip() for k, v in row.items()} for row in csv.DictReader(f)]


def vkey(v):
    """Numeric key, part by part: '5.10' > '5.9'; missing parts count as 0."""
    parts = [int(p) for p in re.findall(r"\d+", v or "")]
    while parts and parts[-1] == 0:
        parts.pop()
    return parts


def get_dversions(aplicacao="", versaoBD=""):
    db = vkey(versaoBD)
    rows = [p for p in PACKAGES if p["application"].lower() == aplicacao.lower()
            and vkey(p["db_version"]) <= db]
    return [p["version"] for p in sorted(rows, key=lambda p: vkey(p["version"]))]


def ver_aplic(aplicacao="", versao=""):
    for p in PACKAGES:
        if p["application"].lower() == aplicacao.lower() and vkey(p["version"]) == vkey(versao):
            return p["url"]
    return ""


METHODS = {
    "GetDVersions": (get_dversions, ("aplicacao", "versaoBD")),
    "VerAplic": (ver_aplic, ("aplicacao", "versao")),
}


def envelope(body):
    return ('<?xml version="1.0" encoding="utf-8"?>'
            '<soap:Envelope xmlns:soap="%s" xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance"'
            ' xmlns:xsd="http://www.w3.org/2001/XMLSchema"><soap:Body>%s</soap:Body></soap:Envelope>'
            % (SOAP_NS, body)).encode("utf-8")


def fault(code, text):
    return envelope("<soap:Fault><faultcode>soap:%s</faultcode><faultstring>%s</faultstring></soap:Fault>"
                    % (code, escape(text)))


def result_xml(name, value):
    if isinstance(value, list):
        inner = "".join("<string>%s</string>" % escape(v) for v in value)
    else:
        inner = escape(value)
    return '<%sResponse xmlns="%s"><%sResult>%s</%sResult></%sResponse>' % (
        name, TNS, name, inner, name, name)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def send(self, status, data):
        self.send_response(status)
        self.send_header("Content-Type", "text/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        try:
            body = ET.fromstring(raw).find("{%s}Body" % SOAP_NS)
            call = body[0] if body is not None and len(body) else None
        except ET.ParseError as e:
            return self.send(500, fault("Client", "Bad request: %s" % e))
        action = (self.headers.get("SOAPAction") or "").strip('"')
        name = call.tag.split("}")[-1] if call is not None else action.rsplit("/", 1)[-1]
        if name not in METHODS or (call is not None and not call.tag.startswith("{%s}" % TNS)):
            return self.send(500, fault("Client", "Server did not recognize the value of "
                                        "HTTP Header SOAPAction: %s." % action))
        func, params = METHODS[name]
        args = {}
        for p in params:
            el = call.find("{%s}%s" % (TNS, p)) if call is not None else None
            args[p] = (el.text or "") if el is not None else ""
        try:
            self.send(200, envelope(result_xml(name, func(**args))))
        except Exception as e:  # keep the stand-in alive
            self.send(500, fault("Server", str(e)))

    def log_message(self, fmt, *args):
        sys.stderr.write("wsactualizacoes: " + (fmt % args) + "\n")


def main():
    ap = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    ap.add_argument("--host", default="127.0.0.1")
    ap.add_argument("--port", type=int, default=0)
    ap.add_argument("--data", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "packages.csv"))
    a = ap.parse_args()
    PACKAGES[:] = load(a.data)
    srv = ThreadingHTTPServer((a.host, a.port), Handler)
    print("PORT %d" % srv.server_address[1], flush=True)
    try:
        srv.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
