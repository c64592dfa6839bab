"""STAND-IN SUPPORT, NOT PART OF THE PRODUCT: what the HTTPS stand-ins in stubs/manager and
stubs/portal share - their log, their data file (re-read when it changes) and their server
(TLS with the certificate that stubs/certs.sh makes). Python 3 standard library only."""
import json
import os
import ssl
import subprocess
import sys
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

STUBS = os.path.dirname(os.path.abspath(__file__))
DEFAULT_CERT = os.path.join(STUBS, "certs", "server.pem")
DEFAULT_KEY = os.path.join(STUBS, "certs", "server.key")
NAME = os.path.splitext(os.path.basename(sys.argv[0]))[0]


def log(fmt, *args):
    stamp = time.strftime("%H:%M:%S")
    sys.stderr.write("[%s %s] %s\n" % (NAME, stamp, fmt % args if args else fmt))
    sys.stderr.flush()


class DataError(Exception):
    pass


class Data:
    """The data file, re-read when its modification time or size changes; validate raises
    DataError for content it cannot use."""

    def __init__(self, path, validate):
        self.path = path
        self.validate = validate
        self.lock = threading.Lock()
        self.stamp = None
        self.content = None
        self.get()  # fail early on a broken file

    def get(self):
        with self.lock:
            st = os.stat(self.path)
            stamp = (st.st_mtime_ns, st.st_size)
            if stamp != self.stamp:
                with open(self.path, "r", encoding="utf-8") as f:
                    content = json.load(f)
                self.validate(content)
                if self.stamp is not None:
                    log("data file %s changed, re-read", self.path)
                self.content, self.stamp = content, stamp
            return self.content


class StandInHandler(BaseHTTPRequestHandler):
    """TLS handshake on the handler's thread; protocol errors go to the log too."""
    protocol_version = "HTTP/1.1"
    server_version = NAME + "-standin/1"
    timeout = 60

    def setup(self):
        super().setup()
        if isinstance(self.request, ssl.SSLSocket):
            self.request.do_handshake()

    def log_message(self, fmt, *args):
        log("%s %s", self.client_address[0], fmt % args)


class Server(ThreadingHTTPServer):
    daemon_threads = True
    allow_reuse_address = True

    def handle_error(self, request, client_address):
        e = sys.exc_info()[1]
        log("connection from %s ended: %s: %s", client_address[0], type(e).__name__, e)


def add_arguments(ap, port, data):
    ap.add_argument("--host", default="127.0.0.1")
    ap.add_argument("--port", type=int, default=port, help="0 picks a free port")
    ap.add_argument("--data", default=data)
    ap.add_argument("--cert", default=DEFAULT_CERT)
    ap.add_argument("--key", default=DEFAULT_KEY)


def load_data(path, validate):
    try:
        return Data(path, validate)
    except (OSError, ValueError, DataError) as e:
        sys.exit("%s: cannot use data file %s: %s" % (NAME, path, e))


def serve(args, handler, **attributes):
    """Serves HTTPS on args.host:args.port with handler; attributes are set on the server for
    the handler to find. Prints "listening on PORT" once ready."""
    if not (os.path.exists(args.cert) and os.path.exists(args.key)):
        if (args.cert, args.key) == (DEFAULT_CERT, DEFAULT_KEY):
            log("no certificate yet, running certs.sh")
            subprocess.run(["sh", os.path.join(STUBS, "certs.sh")], check=True)
        if not (os.path.exists(args.cert) and os.path.exists(args.key)):
            sys.exit("%s: certificate %s / key %s not found (run stubs/certs.sh)" % (NAME, args.cert, args.key))
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(args.cert, args.key)
    httpd = Server((args.host, args.port), handler)
    httpd.socket = ctx.wrap_socket(httpd.socket, server_side=True, do_handshake_on_connect=False)
    for name, value in attributes.items():
        setattr(httpd, name, value)
    print("listening on %d" % httpd.server_address[1], flush=True)
    try:
        httpd.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        httpd.server_close()
