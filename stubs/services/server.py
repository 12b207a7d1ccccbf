#!/usr/bin/env python3
"""Stand-in for the outside services the killfeed calls, in one small server.

  killfeed.example           token service (getWriteToken, getWebhook, getRealm) and org lookups
                             (getPlayerOrgs, getOrgThumb)
  stats-tracker.example      stats server (insertKillData, insertACSummary): uploads are decrypted
                             with the token issued to the install and recorded
  bot.example:8443,
  bot.killfeed.example:8443  bot answering realm settings for the realms the token's install owns
  robertsspaceindustries.com citizen pages with the avatar
  http://127.0.0.1:WEBHOOK   Discord webhooks: posts are recorded and answered 204

Which installs, citizens and orgs exist comes from the data file; what arrives is recorded as JSON
lines in DIR/records/ (discord.jsonl, stats.jsonl, bot.jsonl). Started by ./start, which makes the
certificate and maps the names to 127.0.0.1.
"""
import argparse
import base64
import hashlib
import json
import secrets
import ssl
import subprocess
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

DATA = {}
RECORDS = "."
WEBHOOK_BASE = ""
TOKENS = {}  # token -> install guid, every token issued
LOCK = threading.Lock()


def record(name, entry):
    with LOCK, open(f"{RECORDS}/{name}.jsonl", "a") as f:
        f.write(json.dumps(entry) + "\n")


def install(guid):
    return DATA["installs"].get((guid or "").lower())


def decrypt(text, token):
    """AES-256-CBC, key SHA-256 of the token, input base64(IV + ciphertext); None if it fails."""
    try:
        raw = base64.b64decode(text)
    except ValueError:
        return None
    if len(raw) < 32:
        return None
    key = hashlib.sha256(token.encode()).hexdigest()
    result = subprocess.run(["openssl", "enc", "-d", "-aes-256-cbc", "-K", key, "-iv", raw[:16].hex()],
                            input=raw[16:], capture_output=True)
    if result.returncode != 0:
        return None
    try:
        return result.stdout.decode("utf-8")
    except UnicodeDecodeError:
        return None


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *args):
        pass

    def reply(self, status, body=None, content_type="application/json"):
        data = b"" if body is None else (body if isinstance(body, bytes) else json.dumps(body).encode())
        self.send_response(status)
        if data:
            self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            data = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                if size == 0:
                    while self.rfile.readline().strip():
                        pass
                    break
                data += self.rfile.read(size)
                self.rfile.readline()
        else:
            data = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        try:
            return json.loads(data or b"null")
        except ValueError:
            return None

    def route(self, method):
        url = urlparse(self.path)
        host = (self.headers.get("Host") or "").split(":")[0].lower()
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        handler = ROUTES.get((method, host, url.path))
        if handler is None and method == "POST" and url.path.startswith("/webhooks/"):
            handler = discord_webhook
        if handler is None and method == "GET" and host == "robertsspaceindustries.com":
            handler = citizen_page
        if handler is None:
            return self.reply(404, {"error": "not found"})
        handler(self, url.path, query)

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")


def get_write_token(h, path, q):
    guid = (q.get("guid") or "").lower()
    if install(guid) is None:
        return h.reply(404, {"error": "unknown install"})
    token = secrets.token_hex(32)
    with LOCK:
        TOKENS[token] = guid
    h.reply(200, {"token": token})


def get_webhook(h, path, q):
    guid = (q.get("guid") or "").lower()
    feed = q.get("feed")
    if install(guid) is None or feed not in ("pu_kf", "ac_kf", "oopsies_kf"):
        return h.reply(404, {"error": "unknown install or feed"})
    h.reply(200, {"url": f"{WEBHOOK_BASE}/webhooks/{guid}/{feed}"})


def get_realm(h, path, q):
    found = install(q.get("guid"))
    if found is None:
        return h.reply(404, {"error": "unknown install"})
    h.reply(200, {"realm": found["realm"], "name": found["name"], "thumb": found["thumb"]})


def get_player_orgs(h, path, q):
    handle = q.get("handle", "")
    if not handle:
        return h.reply(200, {"error": "*Missing handle*"})
    citizen = next((c for name, c in DATA["citizens"].items() if name.lower() == handle.lower()), None)
    if citizen is None:
        return h.reply(200, {"error": "HTTP 404"})
    if not citizen["orgs"]:
        return h.reply(200, {"error": f"No public organizations found for {handle}"})
    h.reply(200, {"handle": handle, "orgs": citizen["orgs"]})


def get_org_thumb(h, path, q):
    org = DATA["orgs"].get(q.get("orgsid", ""))
    if org is None:
        return h.reply(404, {"error": "no thumbnail"})
    h.reply(200, {"url": org["thumb"]})


def citizen_page(h, path, q):
    handle = path.rsplit("/", 1)[-1]
    citizen = next((c for name, c in DATA["citizens"].items() if name.lower() == handle.lower()), None)
    if not path.startswith("/en/citizens/") or citizen is None:
        return h.reply(404, b"<html><body>Not found</body></html>", "text/html")
    page = f'<html><body><div class="profile"><div class="thumb">\n  <img src="{citizen["avatar"]}" /></div></div></body></html>'
    h.reply(200, page.encode(), "text/html")


def insert_stats(h, path, q):
    body = h.body() or {}
    guid = str(body.get("installGuid", "")).lower()
    found = install(guid)
    payload = body.get("payload")
    if found is None or not isinstance(payload, dict):
        return h.reply(400, {"error": "unknown install or no payload"})
    with LOCK:
        tokens = [t for t, g in reversed(list(TOKENS.items())) if g == guid]
    for token in tokens:
        fields = {k: decrypt(str(v), token) for k, v in payload.items()}
        if all(v is not None for v in fields.values()) and fields.get("Realm") == str(found["realm"]):
            with LOCK:
                TOKENS.pop(token, None)
            record("stats", {"endpoint": path.rsplit("/", 1)[-1], "installGuid": guid, "payload": fields})
            return h.reply(200, {"ok": True, "message": "Record stored."})
    h.reply(403, {"error": "payload not encrypted with a token issued to this install"})


def realm_settings(h, path, q):
    body = h.body() or {}
    guid = TOKENS.get(str(body.get("accessToken", "")))
    if guid is None:
        return h.reply(401, {"error": "invalid token"})
    owned = str(install(guid)["realm"])
    asked = [str(r) for r in body.get("realmIds") or []]
    record("bot", {"installGuid": guid, "realmIds": asked})
    settings = {r: install(guid).get("settings", {}) for r in asked if r == owned}
    h.reply(200, {"RealmSettings": settings, "UnauthorizedRealms": [r for r in asked if r != owned],
                  "NeedsRefresh": False})


def discord_webhook(h, path, q):
    parts = path.strip("/").split("/")
    if len(parts) != 3 or install(parts[1]) is None:
        return h.reply(404, {"message": "Unknown Webhook", "code": 10015})
    body = h.body()
    if not isinstance(body, dict) or not (body.get("content") or body.get("embeds")):
        return h.reply(400, {"message": "Cannot send an empty message", "code": 50006})
    record("discord", {"installGuid": parts[1], "feed": parts[2], "body": body})
    h.reply(204)


ROUTES = {
    ("GET", "killfeed.example", "/api/getWriteToken.php"): get_write_token,
    ("GET", "killfeed.example", "/api/getWebhook.php"): get_webhook,
    ("GET", "killfeed.example", "/api/getRealm.php"): get_realm,
    ("GET", "killfeed.example", "/api/getPlayerOrgs.php"): get_player_orgs,
    ("GET", "killfeed.example", "/api/getOrgThumb.php"): get_org_thumb,
    ("POST", "stats-tracker.example", "/app/insertKillData.php"): insert_stats,
    ("POST", "stats-tracker.example", "/app/insertACSummary.php"): insert_stats,
    ("POST", "bot.example", "/api/realmsettings"): realm_settings,
    ("POST", "bot.killfeed.example", "/api/realmsettings"): realm_settings,
}


def main():
    global DATA, RECORDS, WEBHOOK_BASE
    parser = argparse.ArgumentParser()
    parser.add_argument("--data", required=True)
    parser.add_argument("--dir", required=True)
    parser.add_argument("--webhook-port", type=int, default=8099)
    args = parser.parse_args()
    with open(args.data) as f:
        DATA = json.load(f)
    DATA["installs"] = {k.lower(): v for k, v in DATA["installs"].items()}
    RECORDS = args.dir + "/records"
    WEBHOOK_BASE = f"http://127.0.0.1:{args.webhook_port}"

    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(args.dir + "/server.crt", args.dir + "/server.key")
    servers = []
    for port in (443, 8443):
        server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
        server.socket = context.wrap_socket(server.socket, server_side=True)
        servers.append(server)
    servers.append(ThreadingHTTPServer(("127.0.0.1", args.webhook_port), Handler))
    for server in servers[1:]:
        threading.Thread(target=server.serve_forever, daemon=True).start()
    servers[0].serve_forever()


if __name__ == "__main__":
    main()
