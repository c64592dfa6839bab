#!/usr/bin/env python3
"""STAND-IN, NOT THE REAL SERVER: a small test stand-in for the upload portal that the upload
plug-in (002_ValvafenUploadFiles/src/UploadService.cs) drives at
https://portal.example/svdportal/upload/ . Python 3 standard library only.

Every answer is computed from the request, the sessions it made and the data file
(portal-data.json beside this script, re-read whenever it changes on disk).

  POST /svdportal/upload/login    body user=..&otp=.. (form-urlencoded; read as such whatever
                                  the Content-Type). Right: 302 to .../upload/upload with a
                                  session cookie. Wrong: 302 to .../upload/error?reason=login
  GET  /svdportal/upload/upload   with a session: HTML page with a multipart form, field "file"
                                  (and the files this session uploaded; ?done=NAME says which
                                  one just arrived). Without: 302 to .../upload/error?reason=session
  POST /svdportal/upload/upload   multipart/form-data with field "file": stored as
                                  UPLOADS/<file name>, then 302 to .../upload/upload?done=<name>.
                                  No session / no file / bad form: 302 to .../upload/error?reason=..
  GET  /svdportal/upload/error    a plain error page (200)
  GET  /svdportal/upload/logout   ends the session (cookie cleared), page (200)
  anything else                   404 page

A user signs in with "password" (reusable) or one of "otps" (each good once per server run).

Usage:
  portal.py [--host 127.0.0.1] [--port 443|0] [--data portal-data.json]
            [--uploads uploads] [--cert ../certs/server.pem] [--key ../certs/server.key]
            [--max-bytes 104857600]
Prints "listening on PORT" on stdout when ready; logs every request on stderr.
"""

import argparse
import email.message
import email.utils
import html
import os
import secrets
import sys
import threading
import time
import urllib.parse

sys.path.insert(0, os.path.dirname(os.path.dirname(os.path.abspath(__file__))))
from standin import DataError, StandInHandler, add_arguments, load_data, log, serve  # noqa: E402

HERE = os.path.dirname(os.path.abspath(__file__))
DEFAULT_DATA = os.path.join(HERE, "portal-data.json")
DEFAULT_UPLOADS = os.path.join(HERE, "uploads")

BASE = "/svdportal/upload/"
COOKIE = "SVDPORTAL_SESSION"


def validate(content):
    users = content.get("users") if isinstance(content, dict) else None
    if not isinstance(users, dict):
        raise DataError("users must be an object name -> {password, otps}")
    for name, u in users.items():
        if not isinstance(u, dict):
            raise DataError("user %r must be an object" % name)
        if "password" in u and not isinstance(u["password"], str):
            raise DataError("user %r: password must be a string" % name)
        otps = u.get("otps", [])
        if not isinstance(otps, list) or not all(isinstance(o, str) for o in otps):
            raise DataError("user %r: otps must be a list of strings" % name)


class Portal:
    def __init__(self, data, uploads, max_bytes):
        self.data = data
        self.uploads = uploads
        self.max_bytes = max_bytes
        self.lock = threading.Lock()
        self.sessions = {}   # token -> {"user": name, "files": [(name, size)], "since": time}
        self.used_otps = set()  # (user, otp) pairs already spent

    def login(self, user, secret):
        """Session token, or (None, reason)."""
        users = self.data.get()["users"]
        uname = next((n for n in users if n.lower() == user.lower()), None) if user else None
        if uname is None:
            return None, 'unknown user "%s"' % user
        u = users[uname]
        with self.lock:
            if "password" in u and secret == u["password"]:
                how = "password"
            elif secret in u.get("otps", []) and (uname, secret) not in self.used_otps:
                self.used_otps.add((uname, secret))
                how = "one-time password"
            elif secret in u.get("otps", []):
                return None, 'one-time password of "%s" already used' % uname
            else:
                return None, 'wrong password / one-time password for "%s"' % uname
            token = secrets.token_urlsafe(24)
            self.sessions[token] = {"user": uname, "files": [], "since": time.time()}
        return token, "%s signed in with %s" % (uname, how)

    def session(self, token):
        with self.lock:
            return self.sessions.get(token) if token else None

    def logout(self, token):
        with self.lock:
            return self.sessions.pop(token, None) if token else None


def safe_filename(name):
    """The last path element of a browser-sent file name, or None when nothing usable is left."""
    name = name.replace("\\", "/").split("/")[-1].strip()
    name = "".join(ch for ch in name if ch >= " " and ch != "\x7f")
    if name in ("", ".", ".."):
        return None
    return name


def parse_multipart(body, content_type):
    """[(headers dict lower-case, params of Content-Disposition, content bytes)] of a
    multipart/form-data body, parsed by hand (RFC 7578 / RFC 2046)."""
    m = email.message.Message()
    m["content-type"] = content_type
    boundary = m.get_param("boundary")
    if m.get_content_type() != "multipart/form-data" or not boundary:
        raise ValueError("not multipart/form-data with a boundary")
    delim = b"\r\n--" + boundary.encode("latin-1")
    chunks = (b"\r\n" + body).split(delim)
    if len(chunks) < 3:
        raise ValueError("no parts or no closing boundary")
    parts = []
    for chunk in chunks[1:]:
        if chunk.startswith(b"--"):
            break  # close delimiter
        head, sep, content = chunk.partition(b"\r\n\r\n")
        if not sep:
            raise ValueError("part without a header end")
        headers = {}
        for line in head.split(b"\r\n")[1:]:  # [0] is the rest of the boundary line
            if b":" in line:
                k, v = line.split(b":", 1)
                headers[k.strip().lower().decode("latin-1")] = v.strip().decode("utf-8", "replace")
        cd = email.message.Message()
        cd["content-disposition"] = headers.get("content-disposition", "")
        params = {}
        for k, v in (cd.get_params(header="content-disposition") or [])[1:]:
            k = k.lower()
            if k not in ("name", "filename"):
                continue
            if isinstance(v, tuple):  # RFC 2231 filename*=utf-8''... wins over filename=
                params[k] = email.utils.collapse_rfc2231_value(v)
            elif k not in params:
                params[k] = v
        parts.append((headers, params, content))
    else:
        raise ValueError("no closing boundary")
    return parts



def page(title, body_html):
    return ("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>%s</title></head>\n"
            "<body>\n<!-- upload portal stand-in (tests only, not the real portal) -->\n"
            "<h1>%s</h1>\n%s\n</body></html>\n" % (html.escape(title), html.escape(title), body_html))


class Handler(StandInHandler):

    def log_request(self, code="-", size="-"):  # answers are logged by send()
        pass

    # --- plumbing ----------------------------------------------------------------------
    def url(self, path):
        host = self.headers.get("Host") or ("%s:%d" % self.server.server_address[:2])
        return "https://%s%s" % (host, path)

    def token(self):
        raw = self.headers.get("Cookie", "")
        for item in raw.split(";"):
            k, _, v = item.strip().partition("=")
            if k == COOKIE:
                return v
        return None

    def send(self, code, body, ctype="text/html; charset=utf-8", headers=()):
        data = body.encode("utf-8") if isinstance(body, str) else body
        self.send_response(code)
        for k, v in headers:
            self.send_header(k, v)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Cache-Control", "no-store")
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(data)
        extra = "".join("; %s: %s" % (k, v) for k, v in headers)
        log("  -> %d %s%s", code, self.responses.get(code, ("",))[0], extra)

    def redirect(self, path, headers=()):
        loc = self.url(path)
        self.send(302, page("Moved", '<p><a href="%s">%s</a></p>' % (html.escape(loc), html.escape(loc))),
                  headers=[("Location", loc)] + list(headers))

    def read_body(self, limit):
        if "chunked" in self.headers.get("Transfer-Encoding", "").lower():
            out = bytearray()
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                if size == 0:
                    while self.rfile.readline() not in (b"\r\n", b"\n", b""):
                        pass
                    return bytes(out)
                if len(out) + size > limit:
                    raise OverflowError
                out += self.rfile.read(size)
                self.rfile.readline()
        n = int(self.headers.get("Content-Length") or 0)
        if n > limit:
            raise OverflowError
        return self.rfile.read(n) if n > 0 else b""

    def route(self):
        parsed = urllib.parse.urlsplit(self.path)
        path = parsed.path
        if path.startswith(BASE):
            return path[len(BASE):].rstrip("/"), urllib.parse.parse_qs(parsed.query)
        return None, {}

    # --- methods -----------------------------------------------------------------------
    def do_HEAD(self):
        self.do_GET()

    def do_GET(self):
        log("%s %s from %s", self.command, self.path, self.client_address[0])
        name, query = self.route()
        portal = self.server.portal
        tok = self.token()
        if name == "upload":
            sess = portal.session(tok)
            if sess is None:
                log("  no valid session")
                return self.redirect(BASE + "error?reason=session")
            notice = ""
            done = (query.get("done") or [""])[0]
            if done:
                size = next((s for n, s in reversed(sess["files"]) if n == done), None)
                if size is not None:
                    notice = '<p id="done">Uploaded <b>%s</b> (%d bytes).</p>' % (html.escape(done), size)
                else:
                    notice = '<p id="done">No upload named <b>%s</b> in this session.</p>' % html.escape(done)
            files = "".join("<li>%s (%d bytes)</li>" % (html.escape(n), s) for n, s in sess["files"])
            body = (notice +
                    "<p>Signed in as <b>%s</b>.</p>\n"
                    '<form method="post" enctype="multipart/form-data" action="%supload">\n'
                    '  <input type="file" name="file">\n'
                    '  <input type="submit" value="Upload">\n'
                    "</form>\n<h2>Uploaded in this session</h2>\n<ul>%s</ul>\n"
                    '<p><a href="%slogout">Sign out</a></p>'
                    % (html.escape(sess["user"]), BASE, files or "<li>nothing yet</li>", BASE))
            return self.send(200, page("Upload files", body))
        if name == "error":
            reason = (query.get("reason") or ["unknown"])[0]
            texts = {"login": "The sign-in was refused.",
                     "session": "You are not signed in (or your session has ended).",
                     "nofile": "No file was chosen.",
                     "form": "The upload form could not be read.",
                     "toolarge": "The file is too large.",
                     "store": "The file could not be stored."}
            return self.send(200, page("An error has occurred",
                                       "<p>%s</p>" % html.escape(texts.get(reason, "Unknown error (%s)." % reason))))
        if name == "logout":
            sess = portal.logout(tok)
            if sess:
                log("  logout: session of %s ended (%d file(s) uploaded)", sess["user"], len(sess["files"]))
                text = "<p>%s has been signed out.</p>" % html.escape(sess["user"])
            else:
                log("  logout: no session to end")
                text = "<p>There was no session to end.</p>"
            return self.send(200, page("Signed out", text),
                             headers=[("Set-Cookie", "%s=; Path=%s; Max-Age=0; Secure; HttpOnly" % (COOKIE, BASE.rstrip("/")))])
        if name == "login":
            return self.send(405, page("Method not allowed", "<p>Sign in with POST user=..&amp;otp=..</p>"),
                             headers=[("Allow", "POST")])
        self.not_found()

    def not_found(self):
        self.send(404, page("Not found", "<p>There is nothing at %s.</p>" % html.escape(self.path)))

    def do_POST(self):
        log("POST %s from %s (%s, %s bytes)", self.path, self.client_address[0],
            self.headers.get("Content-Type", "no type"), self.headers.get("Content-Length", "?"))
        name, _ = self.route()
        portal = self.server.portal
        if name not in ("login", "upload"):
            try:
                self.read_body(portal.max_bytes)
            except (OverflowError, ValueError):
                self.close_connection = True
            return self.not_found()
        try:
            body = self.read_body(portal.max_bytes)
        except OverflowError:
            self.close_connection = True  # the rest of the body is not read
            log("  body larger than %d bytes", portal.max_bytes)
            return self.redirect(BASE + "error?reason=toolarge")
        except ValueError:
            self.close_connection = True
            return self.redirect(BASE + "error?reason=form")

        if name == "login":
            form = urllib.parse.parse_qs(body.decode("utf-8", "replace"), keep_blank_values=True)
            user = (form.get("user") or [""])[0]
            otp = (form.get("otp") or [""])[0]
            log("  login user=%r otp=%s", user, "*" * len(otp))
            try:
                tok, why = portal.login(user, otp)
            except (OSError, ValueError, DataError) as e:
                log("  data file problem: %s", e)
                return self.send(500, page("Portal data error", "<p>%s</p>" % html.escape(str(e))))
            log("  %s", why)
            if tok is None:
                return self.redirect(BASE + "error?reason=login")
            cookie = "%s=%s; Path=%s; Secure; HttpOnly" % (COOKIE, tok, BASE.rstrip("/"))
            return self.redirect(BASE + "upload", headers=[("Set-Cookie", cookie)])

        # upload
        sess = portal.session(self.token())
        if sess is None:
            log("  upload without a valid session")
            return self.redirect(BASE + "error?reason=session")
        try:
            parts = parse_multipart(body, self.headers.get("Content-Type", ""))
        except ValueError as e:
            log("  unreadable form: %s", e)
            return self.redirect(BASE + "error?reason=form")
        filepart = next((p for p in parts if p[1].get("name") == "file" and "filename" in p[1]), None)
        fname = safe_filename(filepart[1]["filename"]) if filepart else None
        if filepart is None or fname is None:
            log("  no file in the form (fields: %s)", [p[1].get("name") for p in parts])
            return self.redirect(BASE + "error?reason=nofile")
        content = filepart[2]
        try:
            os.makedirs(portal.uploads, exist_ok=True)
            tmp = os.path.join(portal.uploads, ".%s.part" % secrets.token_hex(6))
            with open(tmp, "wb") as f:
                f.write(content)
            dest = os.path.join(portal.uploads, fname)
            os.replace(tmp, dest)
        except OSError as e:
            log("  cannot store %s: %s", fname, e)
            return self.redirect(BASE + "error?reason=store")
        with portal.lock:
            sess["files"].append((fname, len(content)))
        log("  stored %s (%d bytes, %s) for %s", dest, len(content),
            filepart[0].get("content-type", "no type"), sess["user"])
        return self.redirect(BASE + "upload?done=" + urllib.parse.quote(fname))

    def do_PUT(self):
        self.do_other()

    def do_DELETE(self):
        self.do_other()

    def do_other(self):
        log("%s %s from %s", self.command, self.path, self.client_address[0])
        self.close_connection = True
        self.not_found()


def main():
    ap = argparse.ArgumentParser(description="Stand-in upload portal (test double, not the real server)")
    add_arguments(ap, 443, DEFAULT_DATA)
    ap.add_argument("--uploads", default=DEFAULT_UPLOADS)
    ap.add_argument("--max-bytes", type=int, default=100 * 1024 * 1024)
    args = ap.parse_args()
    portal = Portal(load_data(args.data, validate), os.path.abspath(args.uploads), args.max_bytes)
    log("data %s, uploads into %s, cert %s", args.data, portal.uploads, args.cert)
    serve(args, Handler, portal=portal)


if __name__ == "__main__":
    main()
