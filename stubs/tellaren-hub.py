#!/usr/bin/env python3
# Stand-in for the Tellaren hub, a device that cannot be had here. It keeps one battery's state in
# memory: GET /status reports it (the output limit is 0 while the battery is paused) and POST /resume
# lifts the pause. Usage: tellaren-hub.py PORT [--paused]
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

OUTPUT_LIMIT_WATTS = 800
state = {"paused": "--paused" in sys.argv[2:]}


class Hub(BaseHTTPRequestHandler):
    def answer(self, code, body):
        data = json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        if self.path != "/status":
            return self.answer(404, {"error": "not found"})
        self.answer(200, {"chargePercent": 64, "minSocPercent": 10, "homeWatts": 350,
                          "outputLimitWatts": 0 if state["paused"] else OUTPUT_LIMIT_WATTS})

    def do_POST(self):
        if self.path != "/resume":
            return self.answer(404, {"error": "not found"})
        was_paused, state["paused"] = state["paused"], False
        print("resumed the battery" if was_paused else "resume asked; the battery was not paused", flush=True)
        self.answer(200, {"paused": False})


HTTPServer(("127.0.0.1", int(sys.argv[1])), Hub).serve_forever()
