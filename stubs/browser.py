#!/usr/bin/env python3
"""Stand-in for the browser: starts the native-messaging host given on the command line, sends it
each JSON request read from standard input (one per line) framed as the browser does, with a
4-byte little-endian length, and prints each framed reply on a line of its own.

    python3 stubs/browser.py mono out/gardelix-nmh.exe < requests.jsonl
"""
import json
import struct
import subprocess
import sys


def read_reply(stream):
    header = stream.read(4)
    if len(header) < 4:
        return None
    (length,) = struct.unpack('<i', header)
    return stream.read(length).decode('utf-8')


def main():
    host = subprocess.Popen(sys.argv[1:], stdin=subprocess.PIPE, stdout=subprocess.PIPE)
    for line in sys.stdin:
        if not line.strip():
            continue
        body = json.dumps(json.loads(line), ensure_ascii=False).encode('utf-8')
        host.stdin.write(struct.pack('<i', len(body)) + body)
        host.stdin.flush()
        reply = read_reply(host.stdout)
        if reply is None:
            break
        print(reply, flush=True)
    host.stdin.close()
    return host.wait()


if __name__ == '__main__':
    sys.exit(main())
