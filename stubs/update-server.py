#!/usr/bin/env python3
# Stand-in for the update server, which cannot be reached from here. It answers
# GET /api/updatecheck from the query it receives, announcing LATEST as the newest version.
# Usage: update-server.py PORT LATEST CHANGELOG
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlsplit

port, latest, changelog = int(sys.argv[1]), sys.argv[2], sys.argv[3]


def version_key(text):
    return [int(part) if part.isdigit() else 0 for part in text.split("-")[0].split(".")]


class UpdateServer(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        if url.path != "/api/updatecheck":
            self.send_error(404)
            return
        query = {key: values[0] for key, values in parse_qs(url.query).items()}
        current = query.get("currentVersion", "0")
        base = f"http://127.0.0.1:{port}"
        data = json.dumps({
            "name": query.get("name", ""),
            "platform": query.get("platform", ""),
            "architecture": query.get("architecture", ""),
            "currentVersion": current,
            "updateAvailable": version_key(latest) > version_key(current),
            "latestVersion": latest,
            "releaseDate": "2026-12-01T00:00:00Z",
            "blogPageUrl": f"{base}/blog/{latest}",
            "downloadUrl": f"{base}/download/{latest}",
            "fileSizeBytes": 0,
            "changelog": {"version": latest, "language": query.get("lang", "en"), "text": changelog},
        }).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


HTTPServer(("127.0.0.1", port), UpdateServer).serve_forever()
