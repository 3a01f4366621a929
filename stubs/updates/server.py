#!/usr/bin/env python3
"""Stand-in update host for Osmanlıca Klavye (Core/Updater.cs), which reads a Sparkle appcast.

The real host cannot be reached from here, so this serves one on this machine only:
    python3 stubs/updates/server.py [PORT]        (default 8765, binds 127.0.0.1)
and the program is pointed at it with the setting
    "updateFeedUrl": "http://127.0.0.1:8765/appcast.xml"
in settings.json (%LOCALAPPDATA%\\Osmanlıca Klavye).

GET /appcast.xml  items around the program's own 1.0.0: 0.9.0 and 1.0.0 (not newer), 1.1.0 for
                  windows-x64 and windows-arm64, 1.2.0 on the test channel (taken only with
                  "testUpdates": true), 1.3.0 for windows-arm64 only.
GET /<name>.exe   the installer an item names: a few bytes of text, no real installer.

No signing key exists here: every edSignature is a well-formed signature that does not match, so
the program rejects each download ("İndirilen güncellemenin imzası doğrulanamadı.") and records
nothing as pending.
"""
import base64
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
BASE = f"http://127.0.0.1:{PORT}"
SIGNATURE = base64.b64encode(bytes(64)).decode()

# version, channel (None = everyone), operating systems with an enclosure
ITEMS = [
    ("0.9.0", None, ["windows-x64", "windows-arm64"]),
    ("1.0.0", None, ["windows-x64", "windows-arm64"]),
    ("1.1.0", None, ["windows-x64", "windows-arm64"]),
    ("1.2.0", "test", ["windows-x64", "windows-arm64"]),
    ("1.3.0", None, ["windows-arm64"]),
]


def installer_name(version, os):
    return f"OsmanlicaKlavye-{version}-{os}.exe"


def installer(name):
    return f"stand-in installer {name}\n".encode()


def appcast():
    items = []
    for version, channel, systems in ITEMS:
        enclosures = "".join(
            f'\n      <enclosure url="{BASE}/{installer_name(version, os)}" sparkle:os="{os}" '
            f'length="{len(installer(installer_name(version, os)))}" type="application/octet-stream" '
            f'sparkle:edSignature="{SIGNATURE}"/>'
            for os in systems)
        chan = f"\n      <sparkle:channel>{channel}</sparkle:channel>" if channel else ""
        items.append(f"""
    <item>
      <title>Osmanlıca Klavye {version}</title>
      <sparkle:version>{version}</sparkle:version>
      <sparkle:shortVersionString>{version}</sparkle:shortVersionString>{chan}
      <description>Sürüm {version}</description>{enclosures}
    </item>""")
    return f"""<?xml version="1.0" encoding="utf-8"?>
<rss version="2.0" xmlns:sparkle="http://www.andymatuschak.org/xml-namespaces/sparkle">
  <channel>
    <title>Osmanlıca Klavye</title>{"".join(items)}
  </channel>
</rss>
""".encode()


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        names = {installer_name(v, os) for v, _, systems in ITEMS for os in systems}
        path = self.path.lstrip("/")
        if path == "appcast.xml":
            body, kind = appcast(), "application/xml"
        elif path in names:
            body, kind = installer(path), "application/octet-stream"
        else:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    print(f"appcast: {BASE}/appcast.xml", flush=True)
    ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
