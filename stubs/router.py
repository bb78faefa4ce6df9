# Stand-in for the OSRM routing server GeoSystem.CalculatePath asks for walking paths.
# Answers GET /route/v1/{profile}/{lon1},{lat1};{lon2},{lat2} in OSRM's JSON shape with an
# L-shaped path (along the longitude first, then along the latitude), a vertex every ~15 m.
# Usage: python3 router.py [port]   (listens on 127.0.0.1, port 5005 by default)
import json
import math
import re
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

ROUTE = re.compile(r"^/route/v1/[A-Za-z0-9_-]+/([^,;/]+),([^,;/]+);([^,;/]+),([^,;/]+?)(?:\.json)?$")
STEP_M = 15.0      # distance between two vertices
SPEED_MS = 1.4     # walking speed


def haversine(a, b):
    """Distance in metres between two [lon, lat] points."""
    lon1, lat1, lon2, lat2 = map(math.radians, (a[0], a[1], b[0], b[1]))
    h = math.sin((lat2 - lat1) / 2) ** 2 + math.cos(lat1) * math.cos(lat2) * math.sin((lon2 - lon1) / 2) ** 2
    return 2 * 6371000 * math.asin(math.sqrt(h))


def leg(a, b):
    """Points from a (excluded) to b (included), about STEP_M apart."""
    n = max(1, math.ceil(haversine(a, b) / STEP_M))
    return [[a[0] + (b[0] - a[0]) * i / n, a[1] + (b[1] - a[1]) * i / n] for i in range(1, n + 1)]


def route(start, end):
    corner = [end[0], start[1]]
    coords = [start]
    for a, b in ((start, corner), (corner, end)):
        if a != b:
            coords += leg(a, b)
    if len(coords) == 1:
        coords.append(end)
    coords = [[round(lon, 6), round(lat, 6)] for lon, lat in coords]
    distance = round(sum(haversine(coords[i], coords[i + 1]) for i in range(len(coords) - 1)), 1)
    duration = round(distance / SPEED_MS, 1)
    return {
        "code": "Ok",
        "routes": [{
            "geometry": {"type": "LineString", "coordinates": coords},
            "legs": [{"steps": [], "summary": "", "weight": duration, "duration": duration, "distance": distance}],
            "weight_name": "duration",
            "weight": duration,
            "duration": duration,
            "distance": distance,
        }],
        "waypoints": [
            {"hint": "", "distance": 0, "name": "", "location": coords[0]},
            {"hint": "", "distance": 0, "name": "", "location": coords[-1]},
        ],
    }


class RouterHandler(BaseHTTPRequestHandler):
    def send_json(self, status, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=UTF-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        m = ROUTE.match(urlsplit(self.path).path)
        if not m:
            return self.send_json(400, {"code": "InvalidUrl", "message": "URL string malformed close to position 1"})
        try:
            lon1, lat1, lon2, lat2 = (float(v) for v in m.groups())
        except ValueError:
            return self.send_json(400, {"code": "InvalidUrl", "message": "URL string malformed close to position 1"})
        values = (lon1, lat1, lon2, lat2)
        if not all(math.isfinite(v) for v in values) or abs(lon1) > 180 or abs(lon2) > 180 or abs(lat1) > 90 or abs(lat2) > 90:
            return self.send_json(400, {"code": "InvalidValue", "message": "Invalid coordinate value."})
        self.send_json(200, route([lon1, lat1], [lon2, lat2]))


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 5005
    print("OSRM stand-in on 127.0.0.1:%d" % port, flush=True)
    ThreadingHTTPServer(("127.0.0.1", port), RouterHandler).serve_forever()
