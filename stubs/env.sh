#!/usr/bin/env bash
# Prepares this machine to stand in for macOS, then runs the command it is given:
#   stubs/env.sh dotnet test rensaRia.slnx
#   stubs/env.sh dotnet 001_monoRensaRiaClient/bin/Debug/net10.0/rensaRiaClient.dll [options]
# - the local CA and the stand-in servers' certificate (stubs/certs.sh), trusted through SSL_CERT_FILE;
# - portal.example pointed at this machine in /etc/hosts (needs root);
# - printers and USB devices of this machine for the glue stand-in, and its log file;
# - an X display: Xvfb on :99 when DISPLAY is not set or does not answer; no sound card (ALSOFT_DRIVERS=null).
set -eu
here=$(cd "$(dirname "$0")" && pwd)
sh "$here/certs.sh" >/dev/null 2>&1
export SSL_CERT_FILE="$here/certs/bundle.pem"
grep -q "portal.example" /etc/hosts || echo "127.0.0.1 portal.example" >> /etc/hosts
# macOS always has the user's Application Support folder; here its stand-in is ~/.config.
mkdir -p "${XDG_CONFIG_HOME:-$HOME/.config}"
export ALSOFT_DRIVERS=null
# This machine's printers and USB devices, and the glue stand-in's log (stubs/spiceglue/spiceglue.h).
export SPICEGLUE_PRINTERS="${SPICEGLUE_PRINTERS-Office Laser;Lab Inkjet}"
export SPICEGLUE_USB="${SPICEGLUE_USB-Flash Drive=0781:5567;Webcam=046d:0825}"
export SPICEGLUE_LOG="${SPICEGLUE_LOG:-${TMPDIR:-/tmp}/spiceglue.log}"
# SDL is held to X: without a display it would run offscreen, out of reach of real input.
export SDL_VIDEODRIVER=x11
if ! xdpyinfo >/dev/null 2>&1; then
    export DISPLAY=:99
    if ! xdpyinfo >/dev/null 2>&1; then
        # Nothing answers on :99: a lock or socket left there by a killed server is stale.
        rm -f /tmp/.X99-lock /tmp/.X11-unix/X99
        Xvfb :99 -screen 0 1280x1024x24 -nolisten tcp >/dev/null 2>&1 &
        for i in $(seq 50); do xdpyinfo >/dev/null 2>&1 && break; sleep 0.2; done
    fi
fi
exec "$@"
