#!/usr/bin/env python3
"""Stand-in for the update web server (README, "Stand-ins"): serves a folder of version files and
packages on 127.0.0.1, like python3 -m http.server, and with --rate sends at most that many bytes
a second, so that a download can be cancelled by hand.

Usage: server.py PORT FOLDER [--rate BYTES_PER_SECOND]"""
import functools
import http.server
import sys
import time


class Handler(http.server.SimpleHTTPRequestHandler):
    rate = 0

    def copyfile(self, source, destination):
        if not self.rate:
            return super().copyfile(source, destination)
        while True:
            chunk = source.read(max(1, self.rate // 10))
            if not chunk:
                return
            destination.write(chunk)
            destination.flush()
            time.sleep(0.1)


if __name__ == "__main__":
    port, folder = int(sys.argv[1]), sys.argv[2]
    if "--rate" in sys.argv:
        Handler.rate = int(sys.argv[sys.argv.index("--rate") + 1])
    server = http.server.ThreadingHTTPServer(("127.0.0.1", port), functools.partial(Handler, directory=folder))
    print("serving %s on 127.0.0.1:%d" % (folder, port), flush=True)
    server.serve_forever()
