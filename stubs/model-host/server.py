#!/usr/bin/env python3
"""Stand-in for the model host the program downloads the speech and local AI models from (the
config's engine.model_host), which can't be had here.

It serves the files of one folder, each under any path that ends in its name (the program asks
for paths such as /<owner>/<repo>/resolve/main/<file>): HEAD answers the file's length, GET the
whole file or the one byte range asked for (as ParallelFileDownloader sends them), and a name
not in the folder gets 404.

    python3 stubs/model-host/server.py <folder> [port]     # 127.0.0.1 only; port 8788 by default
"""
import os
import re
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

RANGE = re.compile(r"^bytes=(\d+)-(\d*)$")


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    folder = "."

    def _file(self):
        name = os.path.basename(self.path.split("?", 1)[0])
        path = os.path.join(self.folder, name)
        if not name or not os.path.isfile(path):
            self.send_response(404)
            self.send_header("Content-Length", "0")
            self.end_headers()
            return None, 0
        return path, os.path.getsize(path)

    def do_HEAD(self):
        path, size = self._file()
        if path:
            self.send_response(200)
            self.send_header("Content-Length", str(size))
            self.send_header("Accept-Ranges", "bytes")
            self.end_headers()

    def do_GET(self):
        path, size = self._file()
        if not path:
            return
        first, last = 0, size - 1
        match = RANGE.match(self.headers.get("Range", ""))
        if match:
            first = int(match.group(1))
            last = min(int(match.group(2)), size - 1) if match.group(2) else size - 1
            if first > last:
                self.send_response(416)
                self.send_header("Content-Range", "bytes */%d" % size)
                self.send_header("Content-Length", "0")
                self.end_headers()
                return
            self.send_response(206)
            self.send_header("Content-Range", "bytes %d-%d/%d" % (first, last, size))
        else:
            self.send_response(200)
        self.send_header("Content-Length", str(last - first + 1))
        self.send_header("Accept-Ranges", "bytes")
        self.end_headers()
        with open(path, "rb") as f:
            self.wfile.flush()
            self.connection.sendfile(f, first, last - first + 1)

    def log_message(self, fmt, *args):
        sys.stderr.write("model-host: %s\n" % (fmt % args))


def main():
    Handler.folder = sys.argv[1]
    port = int(sys.argv[2]) if len(sys.argv) > 2 else 8788
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print("model-host stand-in on http://127.0.0.1:%d serving %s" % (server.server_address[1], Handler.folder), flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
