#!/usr/bin/env python3
"""Stand-in for the vendor's HTTPS servers, for running the installer (Updater.exe) here.

One process serves, by Host header:
  - the sign-in server   (login[.qa].product.example: Login.aspx, T1LoginCompleted.htm)
  - the package locator  (install[.qa].vendor.example: .../SmartOneFullDeploy/LocatePackage.aspx)
  - the package files    (install[.qa].vendor.example: /packages/<folder>/<file>)
  - the success page     (install[.qa].product.example: .../SmartOneFullDeploy/install/complete.html)

Data lives in one root folder: users.json (re-read on every request) and packages/.
"""
import argparse, datetime, glob, html, json, os, secrets, ssl, sys, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from xml.sax.saxutils import escape

DEFAULT_USERS = {"signin": "alice", "users": {
    "alice": {"version": "6.3.0.12", "blocked": False, "brand": ""},
    "bob": {"version": "6.3.0.12", "blocked": True}}}
LOGIN_HOSTS = {"login.product.example", "login.qa.product.example"}
LOCATOR_HOSTS = {"install.vendor.example": "/download/SmartOneFullDeploy/LocatePackage.aspx",
                 "install.qa.vendor.example": "/SmartOneFullDeploy/LocatePackage.aspx"}
SUCCESS_HOSTS = {"install.product.example": "/download/SmartOneFullDeploy/install/complete.html",
                 "install.qa.product.example": "/SmartOneFullDeploy/install/complete.html"}
LOGIN_PATH = "/Security.DirectoryServices/2006-10-13/Web.StandAlone/"
SESSIONS = {}  # token -> user name (in memory only)
ROOT = None


def load_users():
    path = os.path.join(ROOT, "users.json")
    if not os.path.exists(path):
        with open(path, "w") as f:
            json.dump(DEFAULT_USERS, f, indent=2)
    with open(path) as f:
        return json.load(f)


def release_folder(version):
    """First directory under packages/ whose name contains the version with '_' for '.'."""
    pkgs = os.path.join(ROOT, "packages")
    key = version.replace(".", "_")
    for name in sorted(os.listdir(pkgs)) if os.path.isdir(pkgs) else []:
        if key in name and os.path.isdir(os.path.join(pkgs, name)):
            return name
    return None


def page(title):
    t = html.escape(title)
    return f"<!DOCTYPE html><html><head><title>{t}</title></head><body><h1>{t}</h1></body></html>"


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s [%s] %s\n" % (self.address_string(), self.headers.get("Host", "-") if self.headers else "-",
                                                self.log_date_time_string(), fmt % args))

    def send(self, code, body=b"", ctype="text/html; charset=utf-8", headers=()):
        if isinstance(body, str):
            body = body.encode("utf-8")
        self.send_response(code)
        for k, v in headers:
            self.send_header(k, v)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)

    def do_HEAD(self):
        self.do_GET()

    def do_GET(self):
        host = (self.headers.get("Host") or "").split(":")[0].lower()
        url = urllib.parse.urlsplit(self.path)
        path, query = url.path, urllib.parse.parse_qs(url.query)
        try:
            if host in LOGIN_HOSTS and path.lower() == (LOGIN_PATH + "Login.aspx").lower():
                return self.login(query)
            if host in LOGIN_HOSTS and path.lower() == (LOGIN_PATH + "T1LoginCompleted.htm").lower():
                return self.send(200, page("Login completed"))
            if host in LOCATOR_HOSTS and path.lower() == LOCATOR_HOSTS[host].lower():
                return self.locate(host, query)
            if host in LOCATOR_HOSTS and path.startswith("/packages/"):
                return self.package_file(path[len("/packages/"):])
            if host in SUCCESS_HOSTS and path.lower() == SUCCESS_HOSTS[host].lower():
                return self.send(200, page("Installation complete"))
            self.send(404, page("Not found"))
        except Exception as e:  # keep the server alive; report the problem
            sys.stderr.write(f"error: {e!r}\n")
            self.send(500, page("Server error"))

    def login(self, query):
        users = load_users()
        name = (query.get("user") or [users.get("signin", "")])[0]
        if name not in users.get("users", {}):
            return self.send(403, page(f"Unknown user {name}"))
        token = secrets.token_hex(16)
        SESSIONS[token] = name
        ttl = (datetime.datetime.now() + datetime.timedelta(hours=8)).strftime("%d/%b/%Y:%I:%M:%S %p")
        target = (query.get("target") or ["/"])[0]
        cookies = [("TFSessionId", token), ("TFSessionTtl", urllib.parse.quote(ttl)),
                   ("TSAIdentity", urllib.parse.quote(name))]
        headers = [("Location", target)] + [("Set-Cookie", f"{k}={v}; Path=/; Secure") for k, v in cookies]
        self.send(302, page("Signed in"), headers=headers)

    def session_token(self, query):
        token = (query.get("TFSessionId") or [""])[0].strip()
        if not token:
            for part in (self.headers.get("Cookie") or "").split(";"):
                k, _, v = part.partition("=")
                if k.strip() == "TFSessionId":
                    token = v.strip()
        return token

    def locate(self, host, query):
        def answer(available, code, message, url="", version="", brand=""):
            xml = ("<LocatePackage><available>%s</available><messagecode>%d</messagecode>"
                   "<message>%s</message><url>%s</url><version>%s</version><brand>%s</brand></LocatePackage>"
                   % ("true" if available else "false", code, escape(message), escape(url),
                      escape(version), escape(brand or "")))
            self.send(200, '<?xml version="1.0" encoding="utf-8"?>' + xml, "text/xml; charset=utf-8")

        user = SESSIONS.get(self.session_token(query))
        entry = load_users().get("users", {}).get(user) if user else None
        if entry is None:
            return answer(False, 1, "Session is not valid")
        version, brand = entry.get("version") or "", entry.get("brand") or ""
        if entry.get("page"):  # text where the answer should be, as from a maintenance page
            return self.send(200, entry["page"], "text/plain; charset=utf-8")
        if entry.get("blocked"):
            return answer(False, 5, "User is blocked from server install", version=version)
        if entry.get("url"):
            return answer(True, 0, "", entry["url"], version, brand)
        if not version:
            return answer(False, 6, "Could not find a mapped version for the user")
        folder = release_folder(version)
        manifests = glob.glob(os.path.join(ROOT, "packages", glob.escape(folder), "*.xml")) if folder else []
        if len(manifests) != 1:
            return answer(False, 4, f"Package for version {version} was not found", version=version)
        # Names as they are: the client takes the manifest's file name from the URL.
        url = "https://%s/packages/%s/%s" % (host, folder, os.path.basename(manifests[0]))
        answer(True, 0, "", url, version, brand)

    def package_file(self, rel):
        base = os.path.realpath(os.path.join(ROOT, "packages"))
        full = os.path.realpath(os.path.join(base, urllib.parse.unquote(rel)))
        if not full.startswith(base + os.sep) or not os.path.isfile(full):
            return self.send(404, page("Not found"))
        size = os.path.getsize(full)
        start = 0
        rng = self.headers.get("Range", "")
        if rng.startswith("bytes=") and rng[6:].endswith("-") and rng[6:-1].isdigit():
            start = int(rng[6:-1])
            if start >= size and size > 0:
                return self.send(416, b"", headers=[("Content-Range", f"bytes */{size}")])
        self.send_response(206 if start else 200)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Accept-Ranges", "bytes")
        self.send_header("Content-Length", str(size - start))
        if start:
            self.send_header("Content-Range", f"bytes {start}-{size - 1}/{size}")
        self.end_headers()
        if self.command == "HEAD":
            return
        with open(full, "rb") as f:
            f.seek(start)
            while chunk := f.read(1 << 16):
                self.wfile.write(chunk)


class TLSServer(ThreadingHTTPServer):
    """TLS handshake happens in the per-connection thread, so a stalled client blocks nobody."""
    daemon_threads = True

    def finish_request(self, request, client_address):
        try:
            request = self.ctx.wrap_socket(request, server_side=True)
        except (ssl.SSLError, OSError) as e:
            sys.stderr.write(f"{client_address[0]} TLS handshake failed: {e}\n")
            return
        try:
            super().finish_request(request, client_address)
        finally:
            self.shutdown_request(request)  # close the TLS socket (the raw one was detached)


def main():
    global ROOT
    ap = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    ap.add_argument("--root", default=os.environ.get("VENDOR_STANDIN_ROOT", "/tmp/vendor-standin"))
    ap.add_argument("--host", default="127.0.0.1")
    ap.add_argument("--port", type=int, default=443)
    ap.add_argument("--cert")
    ap.add_argument("--key")
    a = ap.parse_args()
    ROOT = os.path.abspath(a.root)
    os.makedirs(os.path.join(ROOT, "packages"), exist_ok=True)
    load_users()
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(a.cert or os.path.join(ROOT, "server.crt"), a.key or os.path.join(ROOT, "server.key"))
    srv = TLSServer((a.host, a.port), Handler)
    srv.ctx = ctx
    sys.stderr.write(f"vendor stand-in on https://{a.host}:{a.port}, root {ROOT}\n")
    srv.serve_forever()


if __name__ == "__main__":
    main()
