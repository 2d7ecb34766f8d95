#!/usr/bin/env python3
"""Stand-in for the lesson site (http://eikaiwa.dmm.com/) and the ad service, for this machine.

A small HTTP server on 127.0.0.1 that the program reaches as its HTTP proxy (start the program
with http_proxy=http://127.0.0.1:PORT). It answers:
  - the teacher search list  /list/?...data[tab2][free_word]=WORD  (teachers whose names hold WORD)
  - a teacher's schedule page  /teacher/index/ID/  (404 for an unknown teacher)
  - the teacher photos and any other image: a blank placeholder picture
  - the ad service's API  /api/ft/ad/  (a banner image and a URL)
Teachers and slots come from a JSON data file, read again on every request, so an edit to it is
seen at the program's next check. A slot's date is yyyy/MM/dd or +N (N days from today); its
status is one of 予約可 予約済 終了 休講.

    python3 stubs/site.py [--port 8080] [--data stubs/site-data.json]
"""
import argparse
import datetime
import html
import json
import struct
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

AD_HOST = "www.booking-ads.example"


def blank_bmp(width, height):
    """A white 24-bit BMP of the given size."""
    row = b"\xff" * (width * 3) + b"\x00" * ((4 - width * 3 % 4) % 4)
    pixels = row * height
    return (b"BM" + struct.pack("<IHHI", 54 + len(pixels), 0, 0, 54)
            + struct.pack("<IiiHHIIiiII", 40, width, height, 1, 24, 0, len(pixels), 0, 0, 0, 0) + pixels)


def load_teachers(path):
    with open(path, encoding="utf-8") as f:
        return json.load(f)["teachers"]


def slot_date(text):
    if text.startswith("+"):
        return (datetime.date.today() + datetime.timedelta(days=int(text[1:]))).strftime("%Y/%m/%d")
    return text


def minutes(time_text):
    hour, minute = time_text.split(":")
    return int(hour) * 60 + int(minute)


def schedule_page(teacher):
    """The schedule table: a row of times, then a row a date with one status a time."""
    slots = {}
    for slot in teacher.get("slots", []):
        slots[(slot_date(slot["date"]), slot["time"])] = slot["status"]
    times = sorted({t for (_, t) in slots}, key=minutes)
    dates = sorted({d for (d, _) in slots})
    lines = ["<html>", "<head>", '<meta charset="utf-8">', "<title>%s</title>" % html.escape(teacher["name_en"]),
             "</head>", "<body>", '<div class="area-schedules">', '<div class="schedules-list">',
             '<ul class="time">', '<li class="date"></li>']
    for t in times:
        lines.append('<li class="t-%02d-%02d">%s</li>' % (minutes(t) // 60, minutes(t) % 60, t))
    lines.append("</ul>")
    for d in dates:
        lines.append('<ul class="oneday">')
        lines.append('<li class="date">%s</li>' % d)
        for t in times:
            lines.append('<li class="t-%02d-%02d">%s</li>' % (minutes(t) // 60, minutes(t) % 60, slots.get((d, t), "")))
        lines.append("</ul>")
    lines += ["</div><!-- /schedules-list -->", "</div><!-- /area-schedules -->", "</body>", "</html>"]
    return "\n".join(lines)


def list_page(teachers, word):
    """The search result: one list item a teacher; an empty list when nobody matches."""
    lines = ["<html>", "<head>", '<meta charset="utf-8">', "<title>講師一覧</title>", "</head>", "<body>",
             '<div class="schedules-list">', '<div class="list-box">', '<ul class="teacher-list">']
    for t in teachers:
        if word.lower() in t["name_en"].lower() or word in t["name_ja"]:
            lines += ['<li id="%d" class="teacher">' % t["id"],
                      '<a href="/teacher/index/%d/"><img src="http://eikaiwa.dmm.com/photo/teacher/%d.jpg" alt="photo"></a>'
                      % (t["id"], t["id"]),
                      '<p class="en_name">%s</p>' % html.escape(t["name_en"]),
                      '<p class="jp_name">%s</p>' % html.escape(t["name_ja"]),
                      "</li>"]
    lines += ["</ul>", "</div>", "</div>", '<div class="list-capt">', "</div>", "</body>", "</html>"]
    return "\n".join(lines)


class Handler(BaseHTTPRequestHandler):
    data_path = None

    def answer(self, status, body, content_type):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urlsplit(self.path)
        host = url.hostname or self.headers.get("Host", "").split(":")[0]
        path = url.path
        if host == AD_HOST and path == "/api/ft/ad/":
            ad = {"image": "http://%s/banner.bmp" % AD_HOST, "url": "http://%s/" % AD_HOST}
            return self.answer(200, json.dumps(ad).encode(), "application/json")
        if path.lower().endswith((".jpg", ".jpeg", ".gif", ".png", ".bmp")):
            size = (234, 60) if host != "eikaiwa.dmm.com" else (96, 96)
            return self.answer(200, blank_bmp(*size), "image/bmp")
        teachers = load_teachers(self.data_path)
        if path == "/list/":
            word = parse_qs(url.query).get("data[tab2][free_word]", [""])[0]
            return self.answer(200, list_page(teachers, word).encode(), "text/html; charset=utf-8")
        parts = path.strip("/").split("/")
        if len(parts) == 3 and parts[:2] == ["teacher", "index"]:
            for t in teachers:
                if str(t["id"]) == parts[2]:
                    return self.answer(200, schedule_page(t).encode(), "text/html; charset=utf-8")
        self.answer(404, b"<html><body>404 Not Found</body></html>", "text/html")

    def log_message(self, fmt, *args):
        sys.stdout.write("site: %s\n" % (fmt % args))
        sys.stdout.flush()


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=8080)
    parser.add_argument("--data", default="stubs/site-data.json")
    args = parser.parse_args()
    Handler.data_path = args.data
    print("site: serving on 127.0.0.1:%d with %s" % (args.port, args.data), flush=True)
    ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()


if __name__ == "__main__":
    main()
