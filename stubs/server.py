#!/usr/bin/env python3
"""Stand-in for the servers Radio Go talks to, on one local port:
- the station list server: /radio/stations-places.txt (with places) and /radio/stations.txt
  (the older list without places), made by code from a small table of places;
- the radio stations' streams under /stream/, made by code: endless MP3 and AAC streams, a
  station reached through a .pls and one through a .m3u, one that is down (404), one that
  answers with a web page, one behind a redirect, and one that drops after a few seconds and
  comes back;
- PriraRa's API under /api/radio-go: news, reports, requests, favorites sync, weather and
  updates, keeping its state while it runs.
Run: python3 server.py --port 8400 [--state DIR] [--installer FILE]
"""
import argparse, hashlib, json, math, os, random, re, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

HERE = os.path.dirname(os.path.abspath(__file__))

# ---- the station list ---------------------------------------------------------------------

# code, country as the list spells it, language, {province: [(city, lat, lon)]}, [cities without a province], stations
COUNTRIES = [
    ("PH", "Philippines", "tagalog", {
        "Metro Manila": [("Manila", 14.5995, 120.9842), ("Quezon City", 14.6760, 121.0437), ("Makati", 14.5547, 121.0244)],
        "Cebu": [("Cebu City", 10.3157, 123.8854), ("Lapu-Lapu", 10.3103, 123.9494)],
        "Davao del Sur": [("Davao City", 7.1907, 125.4553), ("Digos", 6.7497, 125.3572)],
        "Benguet": [("Baguio", 16.4023, 120.5960)],
        "Iloilo": [("Iloilo City", 10.7202, 122.5621)]},
        [("Zamboanga City", 6.9214, 122.0790)], 420),
    ("US", "The United States Of America", "english", {
        "California": [("Los Angeles", 34.0522, -118.2437), ("San Francisco", 37.7749, -122.4194), ("San Diego", 32.7157, -117.1611)],
        "New York": [("New York", 40.7128, -74.0060), ("Buffalo", 42.8864, -78.8784)],
        "Texas": [("Houston", 29.7604, -95.3698), ("Dallas", 32.7767, -96.7970), ("Austin", 30.2672, -97.7431)]},
        [("Washington", 38.9072, -77.0369)], 330),
    ("GB", "The United Kingdom Of Great Britain And Northern Ireland", "english", {
        "England": [("London", 51.5074, -0.1278), ("Manchester", 53.4808, -2.2426)],
        "Scotland": [("Glasgow", 55.8642, -4.2518)]}, [], 70),
    ("DE", "Germany", "german", {"Bavaria": [("Munich", 48.1351, 11.5820)], "Berlin": [("Berlin", 52.5200, 13.4050)]}, [], 60),
    ("JP", "Japan", "japanese", {"Tokyo": [("Tokyo", 35.6762, 139.6503)], "Osaka": [("Osaka", 34.6937, 135.5023)]}, [], 50),
    ("AU", "Australia", "english", {"New South Wales": [("Sydney", -33.8688, 151.2093)], "Victoria": [("Melbourne", -37.8136, 144.9631)]}, [], 50),
    ("BR", "Brazil", "portuguese", {"São Paulo": [("São Paulo", -23.5505, -46.6333)], "Rio de Janeiro": [("Rio de Janeiro", -22.9068, -43.1729)]}, [], 50),
    ("KE", "Kenya", "swahili", {}, [("Nairobi", -1.2921, 36.8219)], 30),
    ("CA", "Canada", "english", {}, [], 40),          # a country with no places at all
]
BRANDS = {
    "PH": ["Star FM", "Energy FM", "Brigada News FM", "Radyo Pilipinas", "Bombo Radyo", "Magic", "Yes FM", "Radyo Natin", "Home Radio", "Wave", "Barangay", "Monster", "DWIZ", "Radyo Veritas", "Far East Broadcasting"],
    "US": ["KISS FM", "Hot", "Classic Rock", "Public Radio", "Smooth Jazz", "Country", "Power", "Mix", "Sports Talk", "K-Praise", "Oldies", "Alt"],
}
DEFAULT_BRANDS = ["City FM", "Radio One", "Hits", "Classic", "Jazz Lounge", "News Radio", "Gospel FM", "Dance Wave", "Talk Radio", "Sunrise"]
GENRES = ["pop", "news", "christian", "talk", "rock", "jazz", "country", "classical", "opm", "hits", "sports", "dance", "oldies", "gospel"]
BRAND_TAGS = {"News": "news", "Brigada": "news", "Bombo": "news", "Veritas": "christian", "Far East": "christian", "K-Praise": "christian",
              "Gospel": "christian", "Jazz": "jazz", "Rock": "rock", "Country": "country", "Sports": "sports", "Talk": "talk", "Oldies": "oldies",
              "Hits": "hits", "Dance": "dance", "Classic": "classical", "Public": "news"}

MANILA, DAVAO = ("Metro Manila", "Manila", 14.5995, 120.9842), ("Davao del Sur", "Davao City", 7.1907, 125.4553)
# Special stations, in Manila unless said: (name, stream path, tags[, place])
SPECIAL = [
    ("Love Radio", "/stream/love-radio.mp3", "pop,opm,hits"),
    ("Love Radio Davao", "/stream/love-radio-davao.mp3", "pop,opm", DAVAO),
    ("Playlist Radio PLS", "/stream/playlist.pls", "pop"),
    ("Playlist Radio M3U", "/stream/playlist.m3u", "pop"),
    ("Moved Radio", "/stream/moved", "talk"),
    ("Down Radio", "/stream/down.mp3", "talk"),
    ("Web Page Radio", "/stream/page.mp3", "talk"),
    ("Dropping Radio", "/stream/drop.mp3", "news"),
    ("AAC Radio", "/stream/aac-radio.aac", "pop,hits"),
]


def stations():
    """Every station as (name, path, code, country, tags, language, province, city, lat, lon)."""
    rnd = random.Random(7)
    out = []
    for name, path, tags, *place in SPECIAL:
        out.append((name, path, "PH", "Philippines", tags, "tagalog") + (place or [MANILA])[0])
    n = 0
    for code, country, lang, provinces, loose, count in COUNTRIES:
        places = [(p, c) for p, cities in provinces.items() for c in cities] + [("", c) for c in loose]
        brands = BRANDS.get(code, DEFAULT_BRANDS)
        for i in range(count):
            n += 1
            brand = brands[i % len(brands)]
            freq = "%.1f" % (88 + rnd.randrange(0, 200) / 10)
            # One in eight has no place; the rest are spread over the cities.
            province, (city, lat, lon) = ("", ("", None, None)) if not places or i % 8 == 7 else places[i % len(places)]
            name = "%s %s%s" % (brand, freq, " " + city if city else "")
            tags = [t for k, t in BRAND_TAGS.items() if k in brand] or [GENRES[i % len(GENRES)]]
            tags += rnd.sample(GENRES, 1 + i % 2)
            ext = "aac" if n % 5 == 0 else "mp3"
            out.append((name, "/stream/%d.%s" % (n, ext), code, country, ",".join(dict.fromkeys(tags)), lang, province, city, lat, lon))
    return out


def station_list(base, places):
    lines = ["# Radio Go station list: name|url|countrycode|country|tags" + ("|language|province|city|latitude|longitude" if places else "")]
    for name, path, code, country, tags, lang, province, city, lat, lon in stations():
        f = [name, base + path, code, country, tags]
        if places:
            f += [lang, province, city, "" if lat is None else "%.4f" % lat, "" if lon is None else "%.4f" % lon]
        lines.append("|".join(f))
    return "\n".join(lines) + "\n"

# ---- streams ------------------------------------------------------------------------------

def mp3_frame(number):
    # MPEG-1 Layer III, 128 kbit/s, 44.1 kHz, no padding: 417 bytes. Empty side information is
    # a silent frame; the frame number is written into its ancillary bytes.
    return b"\xff\xfb\x90\x00" + bytes(32) + number.to_bytes(4, "big") + bytes(417 - 40)


def aac_frame(number):
    # ADTS header (MPEG-4 AAC LC, 44.1 kHz, stereo) and 365 bytes of payload: 372 bytes.
    size = 372
    head = bytes([0xFF, 0xF1, 0x50, 0x80 | (size >> 11), (size >> 3) & 0xFF, ((size & 7) << 5) | 0x1F, 0xFC])
    return head + number.to_bytes(4, "big") + bytes(size - 11)

# ---- PriraRa's API ------------------------------------------------------------------------

PLACES = [("Davao City", 7.0731, 125.6128), ("Davao del Norte", 7.5619, 125.6549), ("Cebu City", 10.3157, 123.8854),
          ("Manila", 14.5995, 120.9842), ("Quezon City", 14.6760, 121.0437), ("Baguio", 16.4023, 120.5960),
          ("Zamboanga City", 6.9214, 122.0790), ("New York", 40.7128, -74.0060), ("York", 53.9600, -1.0873),
          ("Los Angeles", 34.0522, -118.2437), ("London", 51.5074, -0.1278), ("Tokyo", 35.6762, 139.6503),
          ("Sydney", -33.8688, 151.2093), ("Nairobi", -1.2921, 36.8219), ("Toronto", 43.6532, -79.3832)]
SKIES = ["clear sky", "partly cloudy", "cloudy", "light rain", "thunderstorms", "overcast", "light breeze and sun", "scattered showers"]


def weather(lat, lon):
    """Weather worked out from the place and the hour: warmer near the equator, windier by the sea."""
    hour = time.gmtime().tm_hour
    temp = 31 - abs(lat) * 0.42 + 3 * math.sin((hour + lon / 15) / 24 * 2 * math.pi)
    sky = SKIES[int(abs(lat * 7 + lon * 3) + hour) % len(SKIES)]
    wind = 4 + abs(math.sin(math.radians(lat * 3 + lon))) * 20
    return {"temperature": round(temp, 1), "description": sky, "wind": round(wind, 1)}


def build_version():
    try:
        text = open(os.path.join(HERE, "..", "src", "RadioGo.csproj"), encoding="utf-8").read()
        major, minor = re.search(r"<Version>(\d+)\.(\d+)", text).groups()
        return "%s.%d.0" % (major, int(minor) + 1)
    except (OSError, AttributeError):
        return "99.0.0"


class State:
    def __init__(self, folder):
        self.folder = folder
        self.lock = threading.Lock()
        self.syncs = {}
        self.reports = []
        self.drops = 0

    def announcement(self):
        path = os.path.join(self.folder, "announcement.txt")
        try:
            text = open(path, encoding="utf-8").read().strip()
        except OSError:
            text = "Welcome to Radio Go! PriraRa added more stations from Mindanao this week."
        return {"id": hashlib.sha1(text.encode()).hexdigest()[:10], "text": text}


def is_pin(p):
    return isinstance(p, str) and len(p) == 6 and p.isdigit() and p.isascii()


class Handler(BaseHTTPRequestHandler):
    server_version = "RadioGoStandIn/1.0"

    def log_message(self, fmt, *args):
        sys.stdout.write("%s %s\n" % (time.strftime("%H:%M:%S"), fmt % args))
        sys.stdout.flush()

    def note(self, text):
        self.log_message("%s", text)

    @property
    def base(self):
        return "http://" + self.headers.get("Host", "127.0.0.1:%d" % self.server.server_port)

    def send(self, status, body, ctype="application/json"):
        if not isinstance(body, (bytes, str)):
            body = json.dumps(body)
        if isinstance(body, str):
            body = body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def fail(self, status, message, **more):
        self.send(status, dict(message=message, **more))

    # -- GET --
    def do_GET(self):
        url = urlsplit(self.path)
        path, q = url.path, parse_qs(url.query)
        if path == "/radio/stations-places.txt":
            return self.send(200, station_list(self.base, True), "text/plain; charset=utf-8")
        if path == "/radio/stations.txt":
            return self.send(200, station_list(self.base, False), "text/plain; charset=utf-8")
        if path.startswith("/stream/"):
            return self.stream(path)
        api = "/api/radio-go"
        if path == api + "/announcement":
            return self.send(200, self.server.state.announcement())
        if path == api + "/weather/places":
            name = (q.get("q") or [""])[0].strip().lower()
            if not name:
                return self.fail(400, "Type the name of a place.")
            found = [p for p in PLACES if any(w.startswith(name) for w in [p[0].lower()] + p[0].lower().split())]
            return self.send(200, {"places": ["%s|%.4f|%.4f" % p for p in found]})
        if path == api + "/weather":
            try:
                lat, lon = float(q["lat"][0]), float(q["lon"][0])
            except (KeyError, ValueError):
                return self.fail(400, "The place is not complete.")
            return self.send(200, weather(lat, lon))
        if path == api + "/version":
            v = build_version()
            return self.send(200, {"version": v, "notes": "Stations load faster.\nThe sleep timer fades out more gently.",
                                   "url": self.base + api + "/download/RadioGo-setup-%s.exe" % v})
        if path.startswith(api + "/download/") and self.server.installer and os.path.exists(self.server.installer):
            data = open(self.server.installer, "rb").read()
            self.note("installer downloaded: %d bytes" % len(data))
            return self.send(200, data, "application/octet-stream")
        self.fail(404, "Not found.")

    def stream(self, path):
        base = self.base
        if path == "/stream/playlist.pls":
            return self.send(200, "[playlist]\nNumberOfEntries=1\nFile1=%s/stream/pls-target.mp3\nTitle1=Playlist Radio\nLength1=-1\nVersion=2\n" % base, "audio/x-scpls")
        if path == "/stream/playlist.m3u":
            return self.send(200, "#EXTM3U\n#EXTINF:-1,Playlist Radio\n%s/stream/m3u-target.aac\n" % base, "audio/x-mpegurl")
        if path == "/stream/moved":
            self.send_response(302)
            self.send_header("Location", base + "/stream/moved-target.mp3")
            self.send_header("Content-Length", "0")
            self.end_headers()
            return
        if path == "/stream/down.mp3":
            return self.send(404, "<html><body>404 Not Found</body></html>", "text/html")
        if path == "/stream/page.mp3":
            return self.send(200, "<html><head><title>Web Page Radio</title></head><body>Listen on our website!</body></html>", "text/html")
        if not re.match(r"^/stream/[\w.-]+\.(mp3|aac)$", path):
            return self.send(404, "<html><body>404 Not Found</body></html>", "text/html")
        aac = path.endswith(".aac")
        seconds = None
        if path == "/stream/drop.mp3":
            with self.server.state.lock:
                self.server.state.drops += 1
                # Every other connection drops after a few seconds; the next one stays.
                seconds = 6 if self.server.state.drops % 2 == 1 else None
        self.send_response(200)
        self.send_header("Content-Type", "audio/aac" if aac else "audio/mpeg")
        self.send_header("icy-name", path.rsplit("/", 1)[1])
        self.end_headers()
        sent, frame, start = 0, 0, time.time()
        try:
            while seconds is None or time.time() - start < seconds:
                # About 128 kbit/s: a tenth of a second of frames at a time.
                chunk = b"".join((aac_frame if aac else mp3_frame)(frame + i) for i in range(4))
                frame += 4
                self.wfile.write(chunk)
                self.wfile.flush()
                sent += len(chunk)
                time.sleep(0.1)
        except OSError:
            pass
        self.note("%s: %d bytes sent%s" % (path, sent, ", then cut off" if seconds else ""))
        self.close_connection = True

    # -- POST --
    def do_POST(self):
        path = urlsplit(self.path).path
        try:
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"null")
        except ValueError:
            body = None
        if not isinstance(body, dict):
            return self.fail(400, "The request could not be read.")
        api = "/api/radio-go"
        state = self.server.state
        if path in (api + "/report", api + "/request"):
            if not isinstance(body.get("name"), str) or not body["name"].strip():
                return self.fail(400, "The station name is missing.")
            with state.lock:
                state.reports.append(body)
            self.note("%s received: %s" % (path.rsplit("/", 1)[1], json.dumps(body, ensure_ascii=False)))
            return self.send(200, {"ok": True})
        if path.startswith(api + "/sync/"):
            with state.lock:
                return self.sync(path.rsplit("/", 1)[1], body, state.syncs)
        self.fail(404, "Not found.")

    def sync(self, what, body, syncs):
        name = str(body.get("name", "")).strip().lower()
        pin = body.get("pin")
        if what == "create":
            if len(name) < 3 or not is_pin(pin):
                return self.fail(400, "A sync name and a PIN of 6 numbers are needed.")
            if name in syncs:
                return self.fail(409, "The sync name %s is taken. Choose another one, or use it if it is yours." % name)
            syncs[name] = {"pin": pin, "favorites": [str(x) for x in body.get("favorites") or []], "version": 1}
            self.note("sync %s created with %d favorites" % (name, len(syncs[name]["favorites"])))
            return self.send(200, {"favorites": syncs[name]["favorites"], "version": 1})
        entry = syncs.get(name)
        if entry is None:
            return self.fail(404, "There is no sync name %s." % name)
        if pin != entry["pin"]:
            return self.fail(401, "The PIN for %s is wrong." % name)
        if what == "get":
            return self.send(200, {"favorites": entry["favorites"], "version": entry["version"]})
        if what == "put":
            if body.get("version") != entry["version"]:
                return self.fail(409, "The favorites changed on another device.", favorites=entry["favorites"], version=entry["version"])
            entry["favorites"] = [str(x) for x in body.get("favorites") or []]
            entry["version"] += 1
            self.note("sync %s now has %d favorites, version %d" % (name, len(entry["favorites"]), entry["version"]))
            return self.send(200, {"favorites": entry["favorites"], "version": entry["version"]})
        if what == "pin":
            if not is_pin(body.get("new_pin")):
                return self.fail(400, "The new PIN must be 6 numbers.")
            entry["pin"] = body["new_pin"]
            self.note("sync %s has a new PIN" % name)
            return self.send(200, {"ok": True})
        self.fail(404, "Not found.")


def main():
    a = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    a.add_argument("--host", default="127.0.0.1")
    a.add_argument("--port", type=int, default=8400)
    a.add_argument("--state", default=os.getcwd(), help="folder of announcement.txt")
    a.add_argument("--installer", default="", help="the file served as the newer version's installer")
    o = a.parse_args()
    server = ThreadingHTTPServer((o.host, o.port), Handler)
    server.daemon_threads = True
    server.state = State(o.state)
    server.installer = o.installer
    print("stand-in server on http://%s:%d" % (o.host, server.server_port), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
