#!/usr/bin/env python3
"""STAND-IN, NOT THE REAL SERVER: a small test stand-in for the VDI manager that the
rensaRia Client's FlexManager (001_monoRensaRiaClient/src/flexManager.cs) talks to.

It answers every request from the request itself and the data file (manager-data.json beside
this script, re-read whenever it changes on disk). Python 3 standard library only.

Protocol (as flexManager.cs uses it; every request is POST with an application/json body,
every answer is HTTP 200 with a JSON body, also for "Error" answers):

  POST /vdi/authmode   {"hwaddress": "AA:BB:CC:DD:EE:FF"}
    -> {"status": "OK", "auth_mode": "none"|"active_directory", "message": ""}
    -> {"status": "Error", "message": "..."}                   (no hwaddress, terminal denied)

  POST /vdi/desktop    {"hwaddress": "...", "username": "..."|null, "password": "..."|null}
    (no "desktop" member: the desktop list)
    -> {"status": "SelectDesktop", "message": "{\"id\": \"name\", ...}"}   (message is a JSON
       object serialised into a string; "{}" when there are no desktops)
    -> {"status": "OK", "message": ""}        exactly one desktop (the client then asks for
       desktop "" itself); the data's "single_desktop_status" may say "SelectDesktop" instead
    -> {"status": "Error", "message": "..."}  wrong password, unknown user, denied terminal

  POST /vdi/desktop    {... , "desktop": "id"}   ("" = the only desktop there is)
    -> {"status": "OK", "message": "", "presentation_proto": "spice", "spice_address": "...",
        "spice_port": 5901, "spice_password": "...", ["use_ws": true|false,]
        "inactivity_timeout": 0, "enable_usb_redir": true, ... (all enable_* flags)}
    -> {"status": "Pending", "message": "..."}   while the desktop boots (boot_seconds from the
       data, counted from the first request for that desktop)
    -> {"status": "Error", "message": "..."}

In auth mode "none" the desktops are those whose "terminals" list holds the terminal's
hwaddress (case-insensitive) or "*"; username/password are not looked at. In
"active_directory" mode the user must exist and the password must match, and the desktops are
those whose "users" list holds the user name (case-insensitive). The data may also name a
terminal "deny": its requests are answered with "Error".

Usage:
  manager.py [--host 127.0.0.1] [--port 8443|0] [--data manager-data.json]
             [--cert ../certs/server.pem] [--key ../certs/server.key]
             [--auth-mode none|active_directory|deny]
Prints "listening on PORT" on stdout when ready (PORT is the real one for --port 0); logs every
request and answer on stderr.
"""

import argparse
import json
import os
import sys
import threading
import time

sys.path.insert(0, os.path.dirname(os.path.dirname(os.path.abspath(__file__))))
from standin import DataError, StandInHandler, add_arguments, load_data, log, serve  # noqa: E402

HERE = os.path.dirname(os.path.abspath(__file__))
DEFAULT_DATA = os.path.join(HERE, "manager-data.json")

AUTH_MODES = ("none", "active_directory", "deny")
# The flags DesktopDataResponse reads; each defaults to true when the data does not say.
ENABLE_FLAGS = (
    "enable_usb_redir",
    "enable_copy_paste_h2g",
    "enable_copy_paste_g2h",
    "enable_power_actions",
    "enable_printing",
    "enable_audio_playback",
    "enable_audio_record",
    "enable_video_streaming",
)
UINT_MAX = 2**32 - 1


def validate(d):
    if not isinstance(d, dict):
        raise DataError("top level must be an object")
    am = d.get("auth_mode", {})
    if isinstance(am, str):
        am = {"default": am}
    if not isinstance(am, dict):
        raise DataError("auth_mode must be a string or an object")
    for mode in [am.get("default", "active_directory")] + list((am.get("terminals") or {}).values()):
        if mode not in AUTH_MODES:
            raise DataError("unknown auth mode %r" % (mode,))
    if d.get("single_desktop_status", "OK") not in ("OK", "SelectDesktop"):
        raise DataError("single_desktop_status must be OK or SelectDesktop")
    users = d.get("users", {})
    if not isinstance(users, dict):
        raise DataError("users must be an object name -> {password}")
    for name, u in users.items():
        if not isinstance(u, dict) or not isinstance(u.get("password"), str):
            raise DataError("user %r needs a string password" % name)
    ids = set()
    for desk in d.get("desktops", []):
        if not isinstance(desk, dict) or not isinstance(desk.get("id"), str) or not desk["id"]:
            raise DataError("every desktop needs a non-empty string id")
        if desk["id"] in ids:
            raise DataError("duplicate desktop id %r" % desk["id"])
        ids.add(desk["id"])
        if not isinstance(desk.get("name"), str):
            raise DataError("desktop %r needs a string name" % desk["id"])
        port = desk.get("spice_port", 0)
        if not isinstance(port, int) or isinstance(port, bool) or not 0 <= port <= UINT_MAX:
            raise DataError("desktop %r: spice_port must be an unsigned integer" % desk["id"])
        boot = desk.get("boot_seconds", 0)
        if not isinstance(boot, (int, float)) or isinstance(boot, bool) or boot < 0:
            raise DataError("desktop %r: boot_seconds must be a number >= 0" % desk["id"])
        if "use_ws" in desk and not isinstance(desk["use_ws"], bool):
            raise DataError("desktop %r: use_ws must be true or false" % desk["id"])
        r = desk.get("restrictions", {})
        if not isinstance(r, dict):
            raise DataError("desktop %r: restrictions must be an object" % desk["id"])
        for k, v in r.items():
            if k == "inactivity_timeout":
                if not isinstance(v, int) or isinstance(v, bool) or not 0 <= v <= UINT_MAX:
                    raise DataError("desktop %r: inactivity_timeout must be an unsigned integer" % desk["id"])
            elif k.startswith("enable_"):
                if not isinstance(v, bool):
                    raise DataError("desktop %r: %s must be true or false" % (desk["id"], k))
            else:
                raise DataError("desktop %r: unknown restriction %r" % (desk["id"], k))
        for listname in ("users", "terminals"):
            lst = desk.get(listname, [])
            if not isinstance(lst, list) or not all(isinstance(x, str) for x in lst):
                raise DataError("desktop %r: %s must be a list of strings" % (desk["id"], listname))


class Manager:
    def __init__(self, data, auth_override):
        self.data = data
        self.auth_override = auth_override
        self.boot_lock = threading.Lock()
        self.boot_started = {}  # desktop id -> time.monotonic() of the first request for it

    # --- helpers -------------------------------------------------------------------------
    def auth_mode_for(self, d, hw):
        if self.auth_override:
            return self.auth_override
        am = d.get("auth_mode", {})
        if isinstance(am, str):
            return am
        for term, mode in (am.get("terminals") or {}).items():
            if term.lower() == hw.lower():
                return mode
        return am.get("default", "active_directory")

    @staticmethod
    def find_user(d, name):
        for uname, u in d.get("users", {}).items():
            if uname.lower() == name.lower():
                return uname, u
        return None, None

    @staticmethod
    def error(msg):
        return {"status": "Error", "message": msg}

    def allowed_desktops(self, d, req, mode):
        """(desktops, None) or (None, error answer) for this request's terminal/user."""
        hw = req.get("hwaddress")
        if mode == "deny":
            return None, self.error('Terminal "%s" is not allowed to use this manager' % hw)
        if mode == "none":
            out = [x for x in d.get("desktops", [])
                   if any(t == "*" or t.lower() == hw.lower() for t in x.get("terminals", []))]
            return out, None
        user = req.get("username")
        password = req.get("password")
        if not isinstance(user, str) or not user:
            return None, self.error("A user name is required")
        uname, u = self.find_user(d, user)
        if u is None:
            return None, self.error('Unknown user "%s"' % user)
        if password != u["password"]:
            return None, self.error('Wrong password for user "%s"' % user)
        out = [x for x in d.get("desktops", [])
               if any(n.lower() == uname.lower() for n in x.get("users", []))]
        return out, None

    @staticmethod
    def check_request(req):
        if not isinstance(req, dict):
            return "The request must be a JSON object"
        hw = req.get("hwaddress")
        if not isinstance(hw, str) or not hw:
            return "hwaddress is required"
        for k in ("username", "password", "desktop"):
            if req.get(k) is not None and not isinstance(req.get(k), str):
                return "%s must be a string" % k
        return None

    # --- endpoints -----------------------------------------------------------------------
    def authmode(self, req):
        bad = self.check_request(req)
        if bad:
            return self.error(bad)
        d = self.data.get()
        mode = self.auth_mode_for(d, req["hwaddress"])
        if mode == "deny":
            return self.error('Terminal "%s" is not allowed to use this manager' % req["hwaddress"])
        return {"status": "OK", "auth_mode": mode, "message": ""}

    def desktop(self, req):
        bad = self.check_request(req)
        if bad:
            return self.error(bad)
        d = self.data.get()
        mode = self.auth_mode_for(d, req["hwaddress"])
        desks, err = self.allowed_desktops(d, req, mode)
        if err:
            return err
        wanted = req.get("desktop")
        if wanted is None:  # the list request (DesktopsRequest has no "desktop" member)
            if len(desks) == 1 and d.get("single_desktop_status", "OK") == "OK":
                return {"status": "OK", "message": ""}
            listing = {x["id"]: x["name"] for x in desks}
            return {"status": "SelectDesktop", "message": json.dumps(listing, ensure_ascii=False)}
        if wanted == "":
            if len(desks) != 1:
                return self.error("No desktop was chosen and there are %d desktops to choose from"
                                  % len(desks))
            desk = desks[0]
        else:
            desk = next((x for x in desks if x["id"] == wanted), None)
            if desk is None:
                if any(x["id"] == wanted for x in d.get("desktops", [])):
                    who = ('terminal "%s"' % req["hwaddress"]) if mode == "none" \
                        else ('user "%s"' % req.get("username"))
                    return self.error('Desktop "%s" is not assigned to %s' % (wanted, who))
                return self.error('Unknown desktop "%s"' % wanted)
        boot = desk.get("boot_seconds", 0)
        if boot > 0:
            now = time.monotonic()
            with self.boot_lock:
                started = self.boot_started.setdefault(desk["id"], now)
            left = boot - (now - started)
            if left > 0:
                return {"status": "Pending",
                        "message": 'Desktop "%s" is booting, ready in %d s' % (desk["name"], int(left + 0.999))}
        r = desk.get("restrictions", {})
        ans = {
            "status": "OK",
            "message": "",
            "presentation_proto": desk.get("presentation_proto", "spice"),
            "spice_address": desk.get("spice_address", "127.0.0.1"),
            "spice_port": desk.get("spice_port", 0),
            "spice_password": desk.get("spice_password", ""),
        }
        if "use_ws" in desk:
            ans["use_ws"] = desk["use_ws"]
        ans["inactivity_timeout"] = r.get("inactivity_timeout", 0)
        for flag in ENABLE_FLAGS:
            ans[flag] = r.get(flag, True)
        for k, v in r.items():  # any further enable_* flag the data names
            if k.startswith("enable_") and k not in ans:
                ans[k] = v
        return ans


def masked(req):
    if isinstance(req, dict) and req.get("password") is not None:
        req = dict(req)
        req["password"] = "***"
    return req


class Handler(StandInHandler):

    def log_request(self, code="-", size="-"):  # each request is logged with its body instead
        pass

    def read_body(self):
        if "chunked" in self.headers.get("Transfer-Encoding", "").lower():
            out = bytearray()
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                if size == 0:
                    while self.rfile.readline() not in (b"\r\n", b"\n", b""):
                        pass
                    return bytes(out)
                out += self.rfile.read(size)
                self.rfile.readline()
        n = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(n) if n > 0 else b""

    def send_json(self, code, obj):
        body = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)
        log("  -> %d %s", code, body.decode("utf-8"))

    def do_POST(self):
        path = self.path.split("?", 1)[0]
        try:
            raw = self.read_body()
        except (ValueError, OSError) as e:
            self.close_connection = True
            return self.send_json(400, {"status": "Error", "message": "unreadable body: %s" % e})
        try:
            req = json.loads(raw.decode("utf-8")) if raw else {}
        except (UnicodeDecodeError, json.JSONDecodeError) as e:
            log("POST %s body is not JSON: %r", path, raw[:200])
            return self.send_json(400, {"status": "Error", "message": "The body is not JSON: %s" % e})
        log("POST %s from %s  %s", path, self.client_address[0], json.dumps(masked(req)))
        mgr = self.server.manager
        try:
            if path == "/vdi/authmode":
                ans = mgr.authmode(req)
            elif path == "/vdi/desktop":
                ans = mgr.desktop(req)
            else:
                return self.send_json(404, {"status": "Error", "message": "No such endpoint: %s" % path})
        except (OSError, ValueError, DataError) as e:  # data file unreadable/broken
            log("data file problem: %s", e)
            return self.send_json(500, {"status": "Error", "message": "Manager data error: %s" % e})
        self.send_json(200, ans)

    def do_GET(self):
        log("GET %s from %s", self.path, self.client_address[0])
        if self.path.split("?", 1)[0] == "/":
            body = b"manager stand-in: POST /vdi/authmode, POST /vdi/desktop\n"
            self.send_response(200)
            self.send_header("Content-Type", "text/plain; charset=utf-8")
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)
            log("  -> 200 (index)")
            return
        self.send_json(404, {"status": "Error", "message": "Use POST /vdi/authmode or POST /vdi/desktop"})


def main():
    ap = argparse.ArgumentParser(description="Stand-in VDI manager (test double, not the real server)")
    add_arguments(ap, 8443, DEFAULT_DATA)
    ap.add_argument("--auth-mode", choices=AUTH_MODES, help="overrides the data file's auth modes")
    args = ap.parse_args()
    data = load_data(args.data, validate)
    log("data %s, auth mode %s, cert %s", args.data, args.auth_mode or "from data", args.cert)
    serve(args, Handler, manager=Manager(data, args.auth_mode))


if __name__ == "__main__":
    main()
