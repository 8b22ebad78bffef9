#!/usr/bin/env python3
"""Local stand-in for the passive DNS history service that Neighbors.Fetch asks.

Serves GET <base path><ip>?limit=N&rrType=a|aaaa from a JSON file of records
(query, answer, rrtype, lastSeenTimestamp in ms) loaded at start, and answers
429 past a number of requests a minute (the code's service-limit path).

    python3 stubs/pdns.py <port> <data.json> [requests per minute, default 30]
"""
import json
import sys
import time
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlsplit

port, data_file = int(sys.argv[1]), sys.argv[2]
per_minute = int(sys.argv[3]) if len(sys.argv) > 3 else 30
with open(data_file, encoding="utf-8") as f:
    records = json.load(f)
recent = []


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        now = time.monotonic()
        recent[:] = [t for t in recent if t > now - 60]
        if len(recent) >= per_minute:
            return self.reply(429, {"responseCode": 429, "data": None})
        recent.append(now)
        url = urlsplit(self.path)
        ip = url.path.rsplit("/", 1)[-1]
        query = parse_qs(url.query)
        limit = int(query.get("limit", ["25"])[0])
        rrtype = query.get("rrType", [""])[0].lower()
        found = [r for r in records if r["answer"] == ip and r["rrtype"].lower() == rrtype]
        self.reply(200, {"responseCode": 200, "data": found[:limit]})

    def reply(self, status, body):
        raw = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(raw)))
        self.end_headers()
        self.wfile.write(raw)


HTTPServer(("127.0.0.1", port), Handler).serve_forever()
