#!/usr/bin/env python3
# Заглушка: замена сервера учёта рабочего времени компании, только loopback.
# В ФАЙЛЕ — компьютеры по токену и дни каждого пользователя.
import json, sys, uuid
from http.server import BaseHTTPRequestHandler, HTTPServer

FILE = sys.argv[2] if len(sys.argv) > 2 else "server.json"
try:
    data = json.load(open(FILE, encoding="utf-8"))
except (OSError, ValueError):
    data = {"computers": {}, "days": {}}


class Handler(BaseHTTPRequestHandler):
    def answer(self, code, body={}):
        raw = json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Length", str(len(raw)))
        self.end_headers()
        self.wfile.write(raw)

    def do_GET(self):
        self.answer(200)

    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers["Content-Length"])).decode("utf-8"))
        answer = {}
        if self.path == "/enroll":
            answer["token"] = uuid.uuid4().hex
            data["computers"][answer["token"]] = body
        elif self.path == "/usage" and body.get("token") in data["computers"]:
            data["days"].setdefault(data["computers"][body["token"]]["user"], {}).update(body["days"])
        else:
            return self.answer(403)
        json.dump(data, open(FILE, "w", encoding="utf-8"), ensure_ascii=False)
        self.answer(200, answer)


server = HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
print("адрес сервера: http://127.0.0.1:%s/" % sys.argv[1], flush=True)
server.serve_forever()
