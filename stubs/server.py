#!/usr/bin/env python3
# Заглушка: замена сервера учёта рабочего времени компании, для проверки программы и тестов.
# Только loopback. Запуск: python3 stubs/server.py ПОРТ [ФАЙЛ]; в ФАЙЛЕ (JSON) — подключённые
# компьютеры по токену и дни каждого пользователя; пришедший снова день заменяет прежний.
import json
import sys
import uuid
from http.server import BaseHTTPRequestHandler, HTTPServer

FILE = sys.argv[2] if len(sys.argv) > 2 else "server.json"
try:
    with open(FILE, encoding="utf-8") as f:
        data = json.load(f)
except (OSError, ValueError):
    data = {"computers": {}, "days": {}}


class Handler(BaseHTTPRequestHandler):
    def answer(self, code, body):
        raw = json.dumps(body).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(raw)))
        self.end_headers()
        self.wfile.write(raw)

    def do_GET(self):
        self.answer(200, {"computers": len(data["computers"])})

    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers["Content-Length"])).decode("utf-8"))
        answer = {}
        if self.path == "/enroll":
            answer["token"] = uuid.uuid4().hex
            data["computers"][answer["token"]] = body
        elif self.path == "/usage" and body.get("token") in data["computers"]:
            user = data["computers"][body["token"]]["user"]
            data["days"].setdefault(user, {}).update(body["days"])
        else:
            return self.answer(403 if self.path == "/usage" else 404, answer)
        with open(FILE, "w", encoding="utf-8") as f:
            json.dump(data, f, ensure_ascii=False, indent=1)
        self.answer(200, answer)


HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
