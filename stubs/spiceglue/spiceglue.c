/*
 * spiceglue.c - STAND-IN for the native SPICE glue library (libspiceglue.0) and for the remote
 * desktop behind it. Not the real thing: no network, no SPICE protocol. A simulated guest keeps
 * its display, cursor, input counters, power state, printers, USB devices and clipboard, all
 * computed from the calls received, and logs each notable call. See spiceglue.h for the contract.
 *
 * Build: cc -shared -fPIC -O2 -Wall -o libspiceglue.0.so spiceglue.c -lpthread
 */
#define _GNU_SOURCE
#include "spiceglue.h"

#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/time.h>
#include <time.h>
#include <unistd.h>

#define MAX_CLICKS 16
#define MAX_DEVICES 64

/* ---- state (all guarded by mx) ---- */
static pthread_once_t once = PTHREAD_ONCE_INIT;
static pthread_mutex_t mx;
static FILE *log_file;

static int connected, session_no, log_level = -1, focused;
static int base_w = 1024, base_h = 768, gw, gh;
static uint32_t *fb;
static int fb_w, fb_h, updated;
static void *extra_buf;
static int extra_w, extra_h;
static void *hwnd;
static int geo_x, geo_y, geo_w, geo_h;
static const char *want_password;

static int ptr_x, ptr_y, buttons, keys, scroll_up, scroll_down, reboots;
static struct { int x, y, id; } clicks[MAX_CLICKS];
static int nclicks;
static unsigned char key_down[512];

static struct { char name[SPICEGLUE_NAME_SIZE]; int shared; } printers[MAX_DEVICES];
static int nprinters, printer_it;

static struct { char name[SPICEGLUE_NAME_SIZE]; char id[SPICEGLUE_USB_ID_SIZE]; int shared, pending; } usb[MAX_DEVICES];
static int nusb, usb_it, usb_changed = 1, usb_err_changed, usb_delay_ms = 100;
static char usb_err[SPICEGLUE_NAME_SIZE];

static int cb_to_guest, cb_to_client, cb_available;
static char *cb_guest_buf, *cb_host_buf;
static char guest_clip[SPICEGLUE_CLIPBOARD_SIZE];

/* ---- helpers ---- */
static void copy_str(char *dst, const char *src, size_t size)
{
    size_t n = strlen(src);
    if (n >= size)
        n = size - 1;
    memcpy(dst, src, n);
    dst[n] = 0;
}

static void glue_log(const char *fmt, ...)
{
    struct timeval tv;
    struct tm tm;
    char ts[32];
    va_list ap;
    FILE *f = log_file ? log_file : stderr;
    gettimeofday(&tv, NULL);
    localtime_r(&tv.tv_sec, &tm);
    strftime(ts, sizeof ts, "%Y-%m-%d %H:%M:%S", &tm);
    fprintf(f, "%s.%03d spiceglue: ", ts, (int)(tv.tv_usec / 1000));
    va_start(ap, fmt);
    vfprintf(f, fmt, ap);
    va_end(ap);
    fputc('\n', f);
    fflush(f);
}

/* Splits "a;b;c" and calls add(item) for every non-empty item. */
static void split_list(const char *s, void (*add)(const char *))
{
    char item[SPICEGLUE_NAME_SIZE];
    while (s && *s) {
        const char *end = strchr(s, ';');
        size_t n = end ? (size_t)(end - s) : strlen(s);
        if (n >= sizeof item)
            n = sizeof item - 1;
        memcpy(item, s, n);
        item[n] = 0;
        if (n > 0)
            add(item);
        s = end ? end + 1 : NULL;
    }
}

static void add_printer(const char *name)
{
    if (nprinters < MAX_DEVICES)
        copy_str(printers[nprinters++].name, name, SPICEGLUE_NAME_SIZE);
}

static void add_usb(const char *entry)
{
    char *eq;
    if (nusb >= MAX_DEVICES)
        return;
    copy_str(usb[nusb].name, entry, SPICEGLUE_NAME_SIZE);
    eq = strchr(usb[nusb].name, '=');
    if (eq) {
        *eq = 0;
        copy_str(usb[nusb].id, eq + 1, SPICEGLUE_USB_ID_SIZE);
    }
    if (usb[nusb].name[0])
        nusb++;
}

static void init_once(void)
{
    pthread_mutexattr_t a;
    const char *s;
    pthread_mutexattr_init(&a);
    pthread_mutexattr_settype(&a, PTHREAD_MUTEX_RECURSIVE);
    pthread_mutex_init(&mx, &a);
    pthread_mutexattr_destroy(&a);

    s = getenv("SPICEGLUE_LOG");
    if (s && *s && !(log_file = fopen(s, "a")))
        fprintf(stderr, "spiceglue: cannot open log %s, using stderr\n", s);
    s = getenv("SPICEGLUE_DISPLAY");
    if (s && sscanf(s, "%dx%d", &base_w, &base_h) == 2 && base_w > 0 && base_h > 0) {
        if (base_w > SPICEGLUE_MAX_SIZE) base_w = SPICEGLUE_MAX_SIZE;
        if (base_h > SPICEGLUE_MAX_SIZE) base_h = SPICEGLUE_MAX_SIZE;
    } else {
        base_w = 1024;
        base_h = 768;
    }
    want_password = getenv("SPICEGLUE_PASSWORD");
    split_list(getenv("SPICEGLUE_PRINTERS"), add_printer);
    split_list(getenv("SPICEGLUE_USB"), add_usb);
    s = getenv("SPICEGLUE_GUEST_CLIPBOARD");
    copy_str(guest_clip, s ? s : "", sizeof guest_clip);
    s = getenv("SPICEGLUE_USB_DELAY_MS");
    if (s && atoi(s) >= 0)
        usb_delay_ms = atoi(s);
    glue_log("stand-in loaded (simulated guest): display %dx%d, %d printer(s), %d USB device(s), "
             "guest clipboard %zu bytes", base_w, base_h, nprinters, nusb, strlen(guest_clip));
}

static void lock(void)
{
    pthread_once(&once, init_once);
    pthread_mutex_lock(&mx);
}

static void unlock(void)
{
    pthread_mutex_unlock(&mx);
}

static const char *str(const char *s)
{
    return s ? s : "(null)";
}

/* ---- painting ---- */
static uint32_t rgba(int r, int g, int b, int a)
{
    uint8_t c[4] = { (uint8_t)r, (uint8_t)g, (uint8_t)b, (uint8_t)a };
    uint32_t v;
    memcpy(&v, c, 4);
    return v;
}

static uint32_t rgb(int r, int g, int b)
{
    return rgba(r, g, b, 255);
}

static void fill(int x, int y, int w, int h, uint32_t c)
{
    int i, j;
    for (j = y < 0 ? 0 : y; j < y + h && j < fb_h; j++)
        for (i = x < 0 ? 0 : x; i < x + w && i < fb_w; i++)
            fb[j * fb_w + i] = c;
}

/* count marks 3x6 with a stride of 4, starting at (x0,y0), going along dx/dy and wrapping
 * after per marks into the next line (ox/oy). */
static void tally(int count, int x0, int y0, int dx, int dy, int per, int ox, int oy, uint32_t c)
{
    int i;
    if (per < 1)
        per = 1;
    for (i = 0; i < count; i++) {
        int x = x0 + (i % per) * dx + (i / per) * ox, y = y0 + (i % per) * dy + (i / per) * oy;
        fill(x, y, dx ? 3 : 6, dx ? 6 : 3, c);
    }
}

static void repaint(void)
{
    static const int bg[6][3] = { { 32, 64, 128 }, { 0, 110, 100 }, { 110, 100, 20 },
                                  { 90, 40, 120 }, { 120, 60, 30 }, { 60, 70, 80 } };
    const int *b = bg[reboots % 6];
    int i, n, shared;

    if (!connected)
        return;
    if (!fb || fb_w != gw || fb_h != gh) {
        free(fb);
        fb = malloc((size_t)gw * gh * 4);
        fb_w = gw;
        fb_h = gh;
        if (!fb) {
            fb_w = fb_h = 0;
            return;
        }
    }
    fill(0, 0, gw, gh, rgb(255, 255, 255));
    fill(1, 1, gw - 2, gh - 2, rgb(b[0], b[1], b[2]));

    /* top-left: focus, shared printers, shared USB devices */
    fill(6, 6, 12, 12, focused ? rgb(0, 220, 0) : rgb(128, 128, 128));
    for (i = 0, shared = 0; i < nprinters; i++)
        if (printers[i].shared)
            fill(24 + 12 * shared++, 8, 8, 8, rgb(255, 0, 255));
    for (i = 0, shared = 0; i < nusb; i++)
        if (usb[i].shared)
            fill(24 + 12 * shared++, 20, 8, 8, rgb(0, 255, 255));

    /* keys: bottom rows; scrolls: right-edge columns */
    tally(keys, 10, gh - 16, 4, 0, (gw - 60) / 4, 0, -8, rgb(255, 255, 255));
    tally(scroll_up, gw - 12, 10, 0, 4, (gh - 40) / 4, 0, 0, rgb(0, 255, 0));
    tally(scroll_down, gw - 22, 10, 0, 4, (gh - 40) / 4, 0, 0, rgb(255, 128, 0));

    /* last presses */
    n = nclicks < MAX_CLICKS ? nclicks : MAX_CLICKS;
    for (i = 0; i < n; i++) {
        int id = clicks[i].id;
        uint32_t c = id == 1 ? rgb(255, 0, 0) : id == 2 ? rgb(0, 255, 0) : id == 3 ? rgb(0, 0, 255)
                                                                              : rgb(160, 160, 160);
        fill(clicks[i].x - 5, clicks[i].y - 5, 11, 11, rgb(0, 0, 0));
        fill(clicks[i].x - 4, clicks[i].y - 4, 9, 9, c);
    }

    /* pointer */
    fill(ptr_x - 7, ptr_y, 15, 1, rgb(255, 255, 0));
    fill(ptr_x, ptr_y - 7, 1, 15, rgb(255, 255, 0));

    updated = 1;
    if (extra_buf && extra_w == gw && extra_h == gh)
        memcpy(extra_buf, fb, (size_t)gw * gh * 4);
}

/* ---- session ---- */
static void end_session(const char *reason)
{
    int i;
    if (!connected)
        return;
    connected = 0;
    updated = 0;
    for (i = 0; i < nusb; i++) {
        if (usb[i].shared)
            glue_log("USB unshared (session end): %s (%s)", usb[i].name, usb[i].id);
        usb[i].shared = usb[i].pending = 0;
    }
    usb_changed = 1;
    glue_log("session %d end: %s", session_no, reason);
}

static int port_ok(const char *p)
{
    char *end;
    long v;
    if (!p || !*p)
        return 0;
    v = strtol(p, &end, 10);
    return *end == 0 && v > 0 && v <= 65535;
}

int16_t SpiceGlibGlue_Connect(const char *host, const char *port, const char *tlsPort,
                              const char *wsPort, const char *password, const char *caFile,
                              const char *certSubject, int sound)
{
    int16_t ret = 0;
    lock();
    glue_log("connect host=%s port=%s tls_port=%s ws_port=%s password=%s ca_file=%s "
             "cert_subject=%s sound=%d", str(host), str(port), str(tlsPort), str(wsPort),
             password && *password ? "given" : "none", str(caFile), str(certSubject), sound);
    if (!host || !*host || !(port_ok(port) || port_ok(tlsPort) || port_ok(wsPort))) {
        glue_log("connect failed: no host or no valid port");
        ret = 1;
    } else if (connected) {
        glue_log("connect failed: a session is already running");
        ret = 2;
    } else if (want_password && strcmp(want_password, password ? password : "") != 0) {
        glue_log("connect failed: password rejected");
        ret = 3;
    } else {
        connected = 1;
        session_no++;
        gw = base_w;
        gh = base_h;
        ptr_x = gw / 2;
        ptr_y = gh / 2;
        buttons = keys = scroll_up = scroll_down = reboots = nclicks = 0;
        memset(key_down, 0, sizeof key_down);
        usb_changed = 1;
        repaint();
        glue_log("session %d start: guest display %dx%d", session_no, gw, gh);
    }
    unlock();
    return ret;
}

void SpiceGlibGlue_MainLoop(void)
{
    int mine;
    lock();
    if (!connected) {
        glue_log("MainLoop: no session, returning at once");
        unlock();
        return;
    }
    mine = session_no;
    glue_log("MainLoop: running session %d", mine);
    while (connected && session_no == mine) {
        unlock();
        usleep(10000);
        lock();
    }
    glue_log("MainLoop: session %d over, returning", mine);
    unlock();
}

void SpiceGlibGlue_Disconnect(void)
{
    lock();
    glue_log("disconnect requested");
    end_session("disconnect");
    unlock();
}

int16_t SpiceGlibGlue_isConnected(void)
{
    int16_t r;
    lock();
    r = connected ? 1 : 0;
    unlock();
    return r;
}

int SpiceGlibGlueRensaRiaIsAgentConnected(void)
{
    return SpiceGlibGlue_isConnected();
}

void SpiceGlibGlue_InitializeLogging(int verbosityLevel)
{
    lock();
    log_level = verbosityLevel;
    glue_log("logging level %d", log_level);
    unlock();
}

void SpiceGlibGlueInitializeGlue(void)
{
    lock();
    glue_log("glue initialised");
    unlock();
}

/* ---- display ---- */
int16_t SpiceGlibGlueIsDisplayBufferUpdated(int width, int height)
{
    int16_t r;
    lock();
    r = connected && (updated || width != gw || height != gh);
    unlock();
    return r;
}

int16_t SpiceGlibGlueLockDisplayBuffer(int *width, int *height)
{
    lock(); /* stays held until SpiceGlibGlueUnlockDisplayBuffer */
    if (width)
        *width = connected ? gw : 0;
    if (height)
        *height = connected ? gh : 0;
    return connected ? 1 : 0;
}

void SpiceGlibGlueUnlockDisplayBuffer(void)
{
    unlock();
}

int16_t SpiceGlibGlueUpdateDisplayData(int32_t *buffer, int *width, int *height)
{
    int16_t r = 0;
    lock();
    if (!width || !height) {
        r = 0;
    } else if (connected && buffer && fb && *width == gw && *height == gh) {
        memcpy(buffer, fb, (size_t)gw * gh * 4);
        updated = 0;
        r = 1;
    } else {
        *width = connected ? gw : 0;
        *height = connected ? gh : 0;
    }
    unlock();
    return r;
}

void SpiceGlibGlueSetDisplayBuffer(void *displayBuffer, int width, int height)
{
    lock();
    extra_buf = displayBuffer;
    extra_w = width;
    extra_h = height;
    glue_log("display buffer %p %dx%d", displayBuffer, width, height);
    if (connected && fb && extra_buf && extra_w == gw && extra_h == gh)
        memcpy(extra_buf, fb, (size_t)gw * gh * 4);
    unlock();
}

static int clamp(int v)
{
    return v < SPICEGLUE_MIN_SIZE ? SPICEGLUE_MIN_SIZE : v > SPICEGLUE_MAX_SIZE ? SPICEGLUE_MAX_SIZE : v;
}

int SpiceGlibRecalcGeometry(int x, int y, int w, int h)
{
    int r = 0;
    lock();
    geo_x = x;
    geo_y = y;
    geo_w = w;
    geo_h = h;
    glue_log("geometry x=%d y=%d w=%d h=%d", x, y, w, h);
    if (w > 0 && h > 0) {
        r = 1;
        if (connected && (clamp(w) != gw || clamp(h) != gh)) {
            gw = clamp(w);
            gh = clamp(h);
            glue_log("guest display resized to %dx%d", gw, gh);
            repaint();
        }
    }
    unlock();
    return r;
}

void SpiceGlibSetWindowHwnd(void *h)
{
    lock();
    hwnd = h;
    glue_log("window handle %p", hwnd);
    unlock();
}

static int16_t set_focus(int f)
{
    int16_t r;
    lock();
    focused = f;
    glue_log("focus %s", f ? "gained" : "lost");
    repaint();
    r = connected ? 1 : 0;
    unlock();
    return r;
}

int16_t SpiceGlibGlueOnGainFocus(void)
{
    return set_focus(1);
}

int16_t SpiceGlibGlueOnLoseFocus(void)
{
    return set_focus(0);
}

/* ---- cursor ---- */
static uint32_t cursor_id(void)
{
    return 1 + ((buttons & 7) ? 1 : 0) + 2 * (uint32_t)reboots;
}

static void draw_cursor(SpiceGlibGlueCursorData *c, int32_t *buf)
{
    static const int fills[5][3] = { { 255, 255, 255 }, { 255, 255, 0 }, { 0, 255, 255 },
                                     { 255, 0, 255 }, { 0, 255, 0 } };
    const int *f = fills[reboots % 5];
    uint32_t fillc = rgb(f[0], f[1], f[2]), black = rgb(0, 0, 0), none = rgba(0, 0, 0, 0);
    int pressed = (buttons & 7) != 0, w = pressed ? 15 : 16, h = pressed ? 15 : 16, x, y;

    if (c) {
        c->width = w;
        c->height = h;
        c->hot_x = pressed ? 7 : 0;
        c->hot_y = pressed ? 7 : 0;
    }
    if (!buf)
        return;
    for (y = 0; y < h; y++) {
        for (x = 0; x < w; x++) {
            uint32_t v = none;
            if (pressed) {
                if (x == 7 || y == 7)
                    v = fillc;
                else if (((x == 6 || x == 8) && y != 6 && y != 8) || ((y == 6 || y == 8) && x != 6 && x != 8))
                    v = black;
            } else if (y < 12) {
                if (x <= y)
                    v = (x == 0 || x == y || y == 11) ? black : fillc;
            } else if (x >= y - 8 && x <= y - 6) {
                v = (x == y - 8 || x == y - 6 || y == 15) ? black : fillc;
            }
            memcpy(&buf[y * w + x], &v, 4);
        }
    }
}

int16_t SpiceGlibGlueGetCursor(uint32_t previousCursorId, uint32_t *currentCursorId,
                               uint32_t *showInClient, SpiceGlibGlueCursorData *cursor,
                               int32_t *buffer)
{
    int16_t r = 0;
    uint32_t id;
    lock();
    id = connected ? cursor_id() : 0;
    if (currentCursorId)
        *currentCursorId = id;
    if (showInClient)
        *showInClient = connected ? 1 : 0;
    if (connected && id != previousCursorId) {
        draw_cursor(cursor, buffer);
        r = 1;
    }
    unlock();
    return r;
}

int16_t SpiceGlibGlueGetCursorPosition(int *x, int *y)
{
    int16_t r;
    lock();
    if (x)
        *x = ptr_x;
    if (y)
        *y = ptr_y;
    r = connected ? 1 : 0;
    unlock();
    return r;
}

/* ---- input ---- */
int16_t SpiceGlibGlueButtonEvent(int x, int y, int16_t buttonId, int16_t buttonState, int16_t isDown)
{
    int16_t r = 0;
    int bit = buttonId == 1 ? 1 : buttonId == 2 ? 2 : buttonId == 3 ? 4 : 0;
    lock();
    glue_log("button %d %s at %d,%d mask=%d%s", buttonId, isDown ? "down" : "up", x, y, buttonState,
             connected ? "" : " (ignored: no session)");
    if (connected) {
        ptr_x = x;
        ptr_y = y;
        buttons = isDown ? (buttonState | bit) : (buttonState & ~bit);
        if (isDown && buttonId == 4)
            scroll_up++;
        else if (isDown && buttonId == 5)
            scroll_down++;
        else if (isDown) {
            clicks[nclicks % MAX_CLICKS].x = x;
            clicks[nclicks % MAX_CLICKS].y = y;
            clicks[nclicks % MAX_CLICKS].id = buttonId;
            nclicks++;
        }
        repaint();
        r = 1;
    }
    unlock();
    return r;
}

int16_t SpiceGlibGlueMotionEvent(int x, int y, int16_t buttonState)
{
    int16_t r = 0;
    lock();
    glue_log("motion %d,%d mask=%d%s", x, y, buttonState, connected ? "" : " (ignored: no session)");
    if (connected) {
        ptr_x = x;
        ptr_y = y;
        buttons = buttonState;
        repaint();
        r = 1;
    }
    unlock();
    return r;
}

int16_t SpiceGlibGlueScrollEvent(int16_t buttonState, int16_t isDown)
{
    int16_t r = 0;
    lock();
    glue_log("scroll %s mask=%d%s", isDown ? "down" : "up", buttonState, connected ? "" : " (ignored: no session)");
    if (connected) {
        if (isDown)
            scroll_down++;
        else
            scroll_up++;
        repaint();
        r = 1;
    }
    unlock();
    return r;
}

static int held(int a, int b)
{
    return key_down[a] || key_down[b];
}

void SpiceGlibGlue_SpiceKeyEvent(int16_t isDown, int code)
{
    lock();
    glue_log("key %s scancode=%d (0x%x)%s", isDown ? "down" : "up", code, code,
             connected ? "" : " (ignored: no session)");
    if (connected) {
        if (code >= 0 && code < 512)
            key_down[code] = isDown ? 1 : 0;
        if (isDown) {
            keys++;
            /* Ctrl (29, 0x11d) + Alt (56, 0x138) + Del (83, 0x153) */
            if ((code == 83 || code == 0x153) && held(29, 0x11d) && held(56, 0x138))
                glue_log("guest received Ctrl+Alt+Del");
            repaint();
        }
    }
    unlock();
}

void SpiceGlibGlue_SendPowerEvent(int16_t ev)
{
    lock();
    if (!connected) {
        glue_log("power event %d ignored: no session", ev);
    } else if (ev == 0) {
        reboots++;
        keys = scroll_up = scroll_down = nclicks = buttons = 0;
        memset(key_down, 0, sizeof key_down);
        glue_log("power event reset: guest rebooted (reboot %d)", reboots);
        repaint();
    } else if (ev == 1 || ev == 2) {
        glue_log("power event %s: guest goes down", ev == 1 ? "shutdown" : "power off");
        end_session(ev == 1 ? "guest shut down" : "guest powered off");
    } else {
        glue_log("power event %d unknown, ignored", ev);
    }
    unlock();
}

/* ---- printers ---- */
void SpiceGlibGlueGetLocalPrinterList(void)
{
    lock();
    printer_it = 0;
    glue_log("printer list: %d printer(s)", nprinters);
    unlock();
}

void SpiceGlibGlueGetNextLocalPrinter(char *name, int *isShared)
{
    lock();
    if (printer_it < nprinters) {
        if (name)
            copy_str(name, printers[printer_it].name, SPICEGLUE_NAME_SIZE);
        if (isShared)
            *isShared = printers[printer_it].shared;
        printer_it++;
    } else {
        if (name)
            name[0] = 0;
        if (isShared)
            *isShared = 0;
    }
    unlock();
}

static int set_printer(const char *name, int share)
{
    int i, r = 0;
    const char *what = share ? "share" : "unshare";
    lock();
    for (i = 0; name && *name && i < nprinters; i++)
        if (strcmp(printers[i].name, name) == 0)
            break;
    if (!name || !*name || i >= nprinters) {
        glue_log("printer %s failed: unknown printer %s", what, str(name));
    } else if (printers[i].shared == share) {
        glue_log("printer %s: %s already %sd", what, name, what);
        r = 1;
    } else {
        printers[i].shared = share;
        glue_log("printer %sd: %s%s", what, name, connected ? "" : " (no session yet)");
        repaint();
        r = 1;
    }
    unlock();
    return r;
}

int SpiceGlibGlueSharePrinter(const char *printerName)
{
    return set_printer(printerName, 1);
}

int SpiceGlibGlueUnsharePrinter(const char *printerName)
{
    return set_printer(printerName, 0);
}

/* ---- USB ---- */
static int usb_index(void *h)
{
    int i;
    for (i = 0; i < nusb; i++)
        if (h == (void *)&usb[i])
            return i;
    return -1;
}

/* message: text, then name when non-empty */
static void usb_error(const char *text, const char *name)
{
    copy_str(usb_err, text, sizeof usb_err);
    if (*name) {
        strncat(usb_err, ": ", sizeof usb_err - strlen(usb_err) - 1);
        strncat(usb_err, name, sizeof usb_err - strlen(usb_err) - 1);
    }
    usb_err_changed = 1;
    glue_log("USB error: %s", usb_err);
}

void SpiceGlibGlue_GetUsbDeviceList(void)
{
    lock();
    usb_it = 0;
    glue_log("USB device list: %d device(s)", nusb);
    unlock();
}

void *SpiceGlibGlue_GetNextUsbDevice(char *name, char *id, int *isShared, int *isEnabled, int *isOpPending)
{
    void *h = NULL;
    lock();
    if (usb_it < nusb) {
        h = &usb[usb_it];
        if (name)
            copy_str(name, usb[usb_it].name, SPICEGLUE_NAME_SIZE);
        if (id)
            copy_str(id, usb[usb_it].id, SPICEGLUE_USB_ID_SIZE);
        if (isShared)
            *isShared = usb[usb_it].shared;
        if (isEnabled)
            *isEnabled = connected;
        if (isOpPending)
            *isOpPending = usb[usb_it].pending;
        usb_it++;
    } else {
        if (name)
            name[0] = 0;
        if (id)
            id[0] = 0;
        if (isShared)
            *isShared = 0;
        if (isEnabled)
            *isEnabled = 0;
        if (isOpPending)
            *isOpPending = 0;
    }
    unlock();
    return h;
}

int SpiceGlibGlue_isUsbDeviceListChanged(void)
{
    int r;
    lock();
    r = usb_changed;
    usb_changed = 0;
    unlock();
    return r;
}

void SpiceGlibGlue_ShareUsbDevice(void *h)
{
    int i, mine;
    lock();
    i = usb_index(h);
    if (i < 0) {
        usb_error("cannot share: unknown USB device handle", "");
    } else if (!connected) {
        usb_error("cannot share USB device without a session", usb[i].name);
    } else if (usb[i].shared || usb[i].pending) {
        glue_log("USB share: %s already %s", usb[i].name, usb[i].shared ? "shared" : "being shared");
    } else {
        usb[i].pending = 1;
        usb_changed = 1;
        mine = session_no;
        glue_log("USB share started: %s (%s)", usb[i].name, usb[i].id);
        unlock();
        usleep((useconds_t)usb_delay_ms * 1000);
        lock();
        if (connected && session_no == mine && usb[i].pending) {
            usb[i].shared = 1;
            glue_log("USB shared: %s (%s)", usb[i].name, usb[i].id);
            repaint();
        } else {
            usb_error("USB sharing failed, the session ended", usb[i].name);
        }
        usb[i].pending = 0;
        usb_changed = 1;
    }
    unlock();
}

void SpiceGlibGlue_UnshareUsbDevice(void *h)
{
    int i;
    lock();
    i = usb_index(h);
    if (i < 0) {
        usb_error("cannot unshare: unknown USB device handle", "");
    } else if (!usb[i].shared) {
        glue_log("USB unshare: %s was not shared", usb[i].name);
    } else {
        usb[i].shared = 0;
        usb_changed = 1;
        glue_log("USB unshared: %s (%s)", usb[i].name, usb[i].id);
        repaint();
    }
    unlock();
}

int SpiceGlibGlue_isUsbErrMsgChanged(void)
{
    int r;
    lock();
    r = usb_err_changed;
    usb_err_changed = 0;
    unlock();
    return r;
}

void SpiceGlibGlue_GetUsbErrMsg(char *errMsg)
{
    lock();
    if (errMsg)
        copy_str(errMsg, usb_err, SPICEGLUE_NAME_SIZE);
    unlock();
}

/* ---- clipboard ---- */
static void log_text(const char *what, const char *text)
{
    char preview[81];
    size_t i, n = strlen(text);
    for (i = 0; i < n && i < 80; i++)
        preview[i] = (text[i] == '\n' || text[i] == '\r' || text[i] == '\t') ? ' ' : text[i];
    preview[i] = 0;
    glue_log("%s %zu bytes: \"%s\"%s", what, n, preview, n > 80 ? "..." : "");
}

void SpiceGlibGlue_InitClipboard(int16_t toGuest, int16_t toClient, void *guestClipboard, void *hostClipboard)
{
    lock();
    cb_to_guest = toGuest != 0;
    cb_to_client = toClient != 0;
    cb_guest_buf = guestClipboard;
    cb_host_buf = hostClipboard;
    cb_available = 0;
    glue_log("clipboard init: to guest %s, to client %s, guest buffer %p, host buffer %p",
             cb_to_guest ? "allowed" : "denied", cb_to_client ? "allowed" : "denied",
             guestClipboard, hostClipboard);
    unlock();
}

void SpiceGlibGlue_GrabGuestClipboard(void)
{
    lock();
    if (!cb_to_guest || !cb_host_buf) {
        glue_log("clipboard host->guest refused: %s", cb_host_buf ? "not allowed" : "no clipboard init");
    } else if (!connected) {
        glue_log("clipboard host->guest refused: no session");
    } else {
        size_t n = strnlen(cb_host_buf, SPICEGLUE_CLIPBOARD_SIZE - 1);
        memcpy(guest_clip, cb_host_buf, n);
        guest_clip[n] = 0;
        log_text("clipboard host->guest", guest_clip);
    }
    unlock();
}

void SpiceGlibGlue_ReleaseGuestClipboard(void)
{
    lock();
    glue_log("clipboard release");
    unlock();
}

int SpiceGlibGlue_ClipboardGetData(void)
{
    int r = 0;
    lock();
    if (!cb_to_client || !cb_guest_buf) {
        glue_log("clipboard guest->client refused: %s", cb_guest_buf ? "not allowed" : "no clipboard init");
    } else if (!connected) {
        glue_log("clipboard guest->client refused: no session");
    } else {
        size_t n = strlen(guest_clip);
        memcpy(cb_guest_buf, guest_clip, n + 1);
        cb_available = 1;
        log_text("clipboard guest->client", guest_clip);
        r = 1;
    }
    unlock();
    return r;
}

int SpiceGlibGlue_ClipboardDataAvailable(void)
{
    int r;
    lock();
    r = cb_available;
    cb_available = 0;
    unlock();
    return r;
}

/* ---- other ---- */
void SpiceGlibGlue_InitWindowsEvents(void)
{
    lock();
    glue_log("window events initialised");
    unlock();
}

void SpiceGlibGlue_RunProgram(const char *path)
{
    lock();
    glue_log("run program: %s", str(path));
    unlock();
}
