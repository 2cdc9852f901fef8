#!/usr/bin/env python3
"""Stand-in for the releases backend https://releases-backend.example, which can't be had here.
An HTTP proxy on 127.0.0.1: CONNECT releases-backend.example:443 is answered in TLS with a certificate made on the
first start (with a subject of its own, as Mono's store files certificates by subject) and trusted by Mono at each
start; GET /rest/v1/TABLE?... queries the rows in DATA/TABLE.json, any other GET serves the file DATA/PATH.
Usage: releases_backend.py DATA PORT; run the program with http_proxy=http://127.0.0.1:PORT."""
import json, os, ssl, subprocess, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qsl, unquote, urlsplit

NAME = 'releases-backend.example'
CERT, KEY = (os.path.join(os.path.dirname(os.path.abspath(__file__)), 'backend-' + f + '.pem') for f in ('cert', 'key'))

def text(value): return value if isinstance(value, str) else json.dumps(value)

class Backend(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def do_CONNECT(self):
        if self.path != NAME + ':443': return self.reply(502, b'Only ' + NAME.encode() + b' is served here.')
        self.send_response(200); self.end_headers()
        self.connection = tls.wrap_socket(self.connection, server_side=True)
        self.rfile, self.wfile = self.connection.makefile('rb'), self.connection.makefile('wb')

    def do_GET(self):
        url = urlsplit(self.path)
        if url.path.startswith('/rest/v1/'):
            if not self.headers['apikey']: return self.reply(401, b'{"message":"No API key found in request"}')
            table = os.path.join(data, unquote(url.path[9:]) + '.json')
            if not os.path.isfile(table): return self.reply(404, b'{"message":"No such table"}')
            with open(table) as f: rows = json.load(f)
            query = dict(parse_qsl(url.query))
            for column, value in query.items():
                if value.startswith('eq.'): rows = [r for r in rows if text(r.get(column)) == value[3:]]
            if 'order' in query:
                column, _, way = query['order'].partition('.')
                rows.sort(key=lambda r: r[column], reverse=way == 'desc')
            rows = rows[:int(query.get('limit', len(rows)))]
            if 'select' in query: rows = [{c: r.get(c) for c in query['select'].split(',')} for r in rows]
            return self.reply(200, json.dumps(rows).encode())
        path = os.path.join(data, unquote(url.path).lstrip('/'))
        if not os.path.isfile(path): return self.reply(404, b'Not found')
        with open(path, 'rb') as f: self.reply(200, f.read())

    def reply(self, code, body):
        self.send_response(code); self.send_header('Content-Length', str(len(body))); self.end_headers(); self.wfile.write(body)

if __name__ == '__main__':
    data, port = sys.argv[1], int(sys.argv[2])
    if not os.path.isfile(CERT):
        subprocess.run(['openssl', 'req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '3650', '-subj', '/CN=%s/O=%s' % (NAME, os.urandom(8).hex()),
                        '-addext', 'subjectAltName=DNS:' + NAME, '-keyout', KEY, '-out', CERT], check=True, capture_output=True)
    subprocess.run(['cert-sync', '--user', CERT], check=True, capture_output=True)
    tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER); tls.load_cert_chain(CERT, KEY)
    ThreadingHTTPServer(('127.0.0.1', port), Backend).serve_forever()
