#!/usr/bin/env python3
"""Stand-in for the DeviceHive server (python3 standard library only).

Listens on 127.0.0.1 at the port given as the first argument. PUT .../device/<id> keeps the device's JSON
and prints it; GET .../device/<id> returns it, else 404.
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

devices = {}


class Handler(BaseHTTPRequestHandler):
    def device_id(self):
        parts = self.path.rstrip("/").split("/")
        return parts[-1] if len(parts) >= 2 and parts[-2] == "device" else None

    def reply(self, status, body=b""):
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_PUT(self):
        device_id = self.device_id()
        if device_id is None:
            return self.reply(404)
        device = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
        devices[device_id] = device
        print("PUT device", device_id, json.dumps(device, ensure_ascii=False), flush=True)
        self.reply(200)

    def do_GET(self):
        device_id = self.device_id()
        if device_id not in devices:
            return self.reply(404)
        self.reply(200, json.dumps(devices[device_id]).encode())


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
