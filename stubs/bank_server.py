#!/usr/bin/env python3
"""Stand-in for the bank's server, on 127.0.0.1: it serves the documents of the batches that
sign-async fetches and records the signatures and cancellations that the host posts back, in the
form that src/AsyncSign.cs reads and writes. It also serves any file of its folder by GET (the
update download).

    python3 stubs/bank_server.py FOLDER [PORT]

prints the port it listens on, then serves until it is stopped. In FOLDER:
  BATCH/INDEX            document INDEX of batch BATCH as the host gets it: JSON with
                         GARDELIX_CONTENT (base64) and GARDELIX_FILES [{FILE_ID, FILE_NAME}],
                         or any other text, which the host signs as it is
  BATCH/files/FILE_ID    the bytes of a file of the batch
  BATCH/signatures.jsonl each signature posted to /put, a JSON object of the form fields a line
  BATCH/cancelled.jsonl  each cancellation posted to /cancel
URLs for sign-async: http://127.0.0.1:PORT/get? /file? /put? /cancel? (the host appends
GARDELIX_RANDOM=...). The host percent-encodes '%', '+', '=', ':', '&' and space in the fields it
posts.
"""
import http.server
import json
import os
import sys
import urllib.parse


class Bank(http.server.BaseHTTPRequestHandler):
    def reply(self, status, body=b''):
        self.send_response(status)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def serve(self, *path):
        name = os.path.join(self.server.folder, *path)
        if not os.path.isfile(name):
            return self.reply(404)
        with open(name, 'rb') as f:
            self.reply(200, f.read())

    def do_GET(self):
        self.serve(urllib.parse.urlsplit(self.path).path.lstrip('/'))

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get('Content-Length', 0))).decode('utf-8')
        fields = {k: urllib.parse.unquote(v) for k, _, v in (p.partition('=') for p in body.split('&'))}
        batch = os.path.basename(fields.get('GARDELIX_BATCH_ID', ''))
        route = urllib.parse.urlsplit(self.path).path
        if route == '/get':
            self.serve(batch, fields.get('GARDELIX_DOCUMENT_INDEX', ''))
        elif route == '/file':
            self.serve(batch, 'files', os.path.basename(fields.get('GARDELIX_FILE_ID', '')))
        elif route in ('/put', '/cancel'):
            record = 'signatures.jsonl' if route == '/put' else 'cancelled.jsonl'
            os.makedirs(os.path.join(self.server.folder, batch), exist_ok=True)
            with open(os.path.join(self.server.folder, batch, record), 'a') as f:
                f.write(json.dumps(fields, ensure_ascii=False) + '\n')
            self.reply(200, b'OK')
        else:
            self.reply(404)

    def log_message(self, format, *args):
        pass


def main():
    server = http.server.ThreadingHTTPServer(('127.0.0.1', int(sys.argv[2]) if len(sys.argv) > 2 else 0), Bank)
    server.folder = sys.argv[1]
    print(server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
