/*
 * spiceglue.h - STAND-IN for the native SPICE glue library (libspiceglue.0) that the
 * rensaRia Client P/Invokes through src/SpiceGlue.cs. This is NOT the real SPICE client:
 * there is no network connection. Behind these functions sits a simulated guest (the remote
 * desktop) whose display, cursor, input log, power state, printers, USB devices and clipboard
 * are all computed from the calls this library receives.
 *
 * All functions use the C (cdecl) calling convention and are safe to call from any thread
 * (one recursive pthread mutex guards all state). Strings are NUL-terminated UTF-8.
 *
 * Environment variables (read once, on the first call into the library):
 *   SPICEGLUE_LOG             log file (appended to); default: stderr. One line per notable call.
 *   SPICEGLUE_DISPLAY         guest display size "WxH" at the start of each session; default 1024x768.
 *   SPICEGLUE_PASSWORD        when set, Connect fails unless the given password equals it.
 *   SPICEGLUE_PRINTERS        printers of "this machine", names separated by ';'. Default: none.
 *   SPICEGLUE_USB             USB devices of "this machine", entries "Name=id" separated by ';'.
 *   SPICEGLUE_GUEST_CLIPBOARD initial text of the guest's clipboard; default empty.
 *   SPICEGLUE_USB_DELAY_MS    how long a USB share stays "pending"; default 100.
 *
 * Pixel format (display and cursor): 32 bits per pixel, bytes in memory R,G,B,A - the layout
 * of MonoGame's SurfaceFormat.Color, so an int[] filled here can go straight to
 * Texture2D.SetData<int>. Rows are top to bottom, no padding (stride = width).
 */
#ifndef SPICEGLUE_H
#define SPICEGLUE_H

#include <stdint.h>

#define SPICEGLUE_CLIPBOARD_SIZE (512 * 1024) /* bytes in each clipboard buffer (AppDelegate CB_SIZE) */
#define SPICEGLUE_CURSOR_MAX 64               /* cursor buffer must hold 64*64 int32 */
#define SPICEGLUE_NAME_SIZE 1024              /* printer / USB name and error message buffers */
#define SPICEGLUE_USB_ID_SIZE 32              /* USB id buffer */
#define SPICEGLUE_MIN_SIZE 320                /* guest display size limits on resize */
#define SPICEGLUE_MAX_SIZE 4096

typedef struct {
    uint32_t width, height, hot_x, hot_y;
} SpiceGlibGlueCursorData;

/* ---- session ---------------------------------------------------------------------------- */

/* Records the client's verbosity (0 off .. 4 all). The stand-in logs every notable call anyway. */
void SpiceGlibGlue_InitializeLogging(int verbosityLevel);
/* Called once at client start-up. Logs. */
void SpiceGlibGlueInitializeGlue(void);
/* Any argument may be NULL; ports are decimal strings, "-1" = not given.
 * Returns 0 and starts a session (isConnected becomes 1) when host is non-empty and at least
 * one of port, tls port, websocket port is a number in 1..65535 (and the password matches
 * SPICEGLUE_PASSWORD when that is set). Otherwise returns non-zero: 1 bad host/ports,
 * 2 a session is already running, 3 password rejected.
 * Each session starts fresh: SPICEGLUE_DISPLAY size, no clicks/keys/scrolls, 0 reboots. */
int16_t SpiceGlibGlue_Connect(const char *host, const char *port, const char *tlsPort,
                              const char *wsPort, const char *password, const char *caFile,
                              const char *certSubject, int sound);
/* Returns at once when no session runs. Otherwise blocks until the session ends
 * (Disconnect, or a shutdown / power-off power event), then returns. */
void SpiceGlibGlue_MainLoop(void);
/* Ends the session (isConnected becomes 0 at once; MainLoop returns within ~10 ms). */
void SpiceGlibGlue_Disconnect(void);
/* 1 while a session runs, else 0. */
int16_t SpiceGlibGlue_isConnected(void);
/* 1 while a session runs (the simulated guest agent is always up then), else 0. */
int SpiceGlibGlueRensaRiaIsAgentConnected(void);

/* ---- display ------------------------------------------------------------------------------
 * The guest paints its framebuffer itself whenever its state changes: background colour by
 * the number of resets (reboots) this session, a white 1-pixel border, the last 16 button
 * presses as 9x9 squares (red left, green middle, blue right, grey other) at the press
 * position, a yellow crosshair at the pointer, one tally mark per key press along the bottom
 * (wrapping upwards), one tally per scroll-up (right-most column) and scroll-down (next
 * column) at the right edge, and top-left: focus square (green focused / grey not), then one
 * magenta square per shared printer and one cyan square per shared USB device.
 * Every change sets the "updated" flag.
 *
 * Typical viewer use, once per frame:
 *   if (IsDisplayBufferUpdated(texW, texH)) {
 *       Lock(&w, &h);                 // always pair with Unlock
 *       if (w, h) != (texW, texH): reallocate int[w*h] and the texture (w or h 0 = no display)
 *       UpdateDisplayData(buf, &w, &h) == 1  -> SetData(buf) on the texture
 *       Unlock();
 *   }
 * Mouse coordinates sent back are in guest pixels (0..w-1, 0..h-1).
 */

/* 1 when a session runs and (the display changed since the last successful UpdateDisplayData,
 * or width x height differs from the guest size); else 0. */
int16_t SpiceGlibGlueIsDisplayBufferUpdated(int width, int height);
/* Takes the display lock (the caller must always call Unlock afterwards, whatever the result)
 * and writes the guest's current size (0x0 when no session). Returns 1 when a guest display
 * exists, else 0. While held, other threads' calls into the library wait. */
int16_t SpiceGlibGlueLockDisplayBuffer(int *width, int *height);
void SpiceGlibGlueUnlockDisplayBuffer(void);
/* When *width x *height equals the guest size: copies the guest display into buffer
 * (width*height int32, R,G,B,A bytes), clears the updated flag, returns 1. Otherwise writes
 * the guest size into *width / *height (0x0 when no session) and returns 0, so the caller can
 * reallocate and call again. Safe with or without the display lock held. */
int16_t SpiceGlibGlueUpdateDisplayData(int32_t *buffer, int *width, int *height);
/* Remembers an extra buffer of w*h int32. While non-NULL and w x h equals the guest size,
 * every repaint is also copied into it (and once right away). Pass NULL before freeing it. */
void SpiceGlibGlueSetDisplayBuffer(void *displayBuffer, int width, int height);
/* The client window's geometry. With w > 0 and h > 0 during a session, it is taken as the
 * client asking the guest to resize (as a guest agent does): the guest size becomes w x h,
 * each clamped to 320..4096, and the updated flag is set when the size changed.
 * Returns 1 when w, h > 0 (request taken), else 0. */
int SpiceGlibRecalcGeometry(int x, int y, int w, int h);
/* The client window handle; kept and logged only. */
void SpiceGlibSetWindowHwnd(void *hwnd);
/* Focus of the client window; shown by the focus square. Return 1 in a session, else 0. */
int16_t SpiceGlibGlueOnGainFocus(void);
int16_t SpiceGlibGlueOnLoseFocus(void);

/* ---- cursor ---------------------------------------------------------------------------------
 * The guest cursor is an arrow (16x16, hot spot 0,0) while no mouse button is held and a
 * crosshair (15x15, hot spot 7,7) while one is; its fill colour changes with each reset.
 * Id = 1 + (button held) + 2 * resets; equal ids always mean equal shapes. */

/* Writes the current cursor id and showInClient (1 in a session; 0 and id 0 without one).
 * When the id differs from previousCursorId (in a session): fills *cursor, copies
 * width*height int32 pixels (R,G,B,A; transparent pixels have A = 0) into buffer, which must
 * hold 64*64 int32, and returns 1. Otherwise returns 0. */
int16_t SpiceGlibGlueGetCursor(uint32_t previousCursorId, uint32_t *currentCursorId,
                               uint32_t *showInClient, SpiceGlibGlueCursorData *cursor,
                               int32_t *buffer);
/* The guest pointer position (from the last motion / button event). 1 in a session, else 0. */
int16_t SpiceGlibGlueGetCursorPosition(int *x, int *y);

/* ---- input (all return 1 when delivered to a running session, else 0) ----------------------
 * buttonId: 1 left, 2 middle, 3 right, 4 wheel up, 5 wheel down.
 * buttonState: mask of held buttons, 1 left, 2 middle, 4 right. */
int16_t SpiceGlibGlueButtonEvent(int x, int y, int16_t buttonId, int16_t buttonState, int16_t isDown);
int16_t SpiceGlibGlueMotionEvent(int x, int y, int16_t buttonState);
/* isDown: 1 = wheel turned down, 0 = up. */
int16_t SpiceGlibGlueScrollEvent(int16_t buttonState, int16_t isDown);
/* PC/XT scancode (extended keys as 0x100 | code). Key presses are counted. */
void SpiceGlibGlue_SpiceKeyEvent(int16_t isDown, int hardwareKeycode);
/* 0 reset (reboot: clears marks and counters, next background colour and cursor colour),
 * 1 shutdown, 2 power off (both end the session). Ignored without a session. */
void SpiceGlibGlue_SendPowerEvent(int16_t powerEvent);

/* ---- printers of "this machine" (work with or without a session) --------------------------- */

/* Restarts the printer iterator. */
void SpiceGlibGlueGetLocalPrinterList(void);
/* Writes the next printer's name (NUL-terminated, < 1024 bytes) and shared state (1/0);
 * after the last one, an empty name and 0. */
void SpiceGlibGlueGetNextLocalPrinter(char *printerName, int *isShared);
/* 1 when the printer is known (now shared / unshared, also when it already was), 0 when the
 * name is NULL, empty or not a printer of this machine. */
int SpiceGlibGlueSharePrinter(const char *printerName);
int SpiceGlibGlueUnsharePrinter(const char *printerName);

/* ---- USB devices of "this machine" ---------------------------------------------------------- */

/* Restarts the device iterator. */
void SpiceGlibGlue_GetUsbDeviceList(void);
/* Returns a non-NULL handle for the next device and writes its name (< 1024 bytes), id
 * (< 32 bytes), isShared, isEnabled (1 in a session) and isOpPending (1 while a share is in
 * progress). After the last device: empty name and id, zeros, returns NULL. */
void *SpiceGlibGlue_GetNextUsbDevice(char *devName, char *devId, int *isShared,
                                     int *isEnabled, int *isOpPending);
/* Returns 1 once after the list or a device's state changed (also at first call, at session
 * start and end), then 0 until the next change. */
int SpiceGlibGlue_isUsbDeviceListChanged(void);
/* Share: needs a session; the device is "pending" for SPICEGLUE_USB_DELAY_MS (the call blocks
 * that long), then shared. Without a session or with an unknown handle it sets an error
 * message instead. Devices are unshared when the session ends. */
void SpiceGlibGlue_ShareUsbDevice(void *devHandle);
/* Unshare: works with or without a session; unknown handle sets an error message. */
void SpiceGlibGlue_UnshareUsbDevice(void *devHandle);
/* Returns 1 once after a new error message was set, then 0. */
int SpiceGlibGlue_isUsbErrMsgChanged(void);
/* Writes the last error message (NUL-terminated, < 1024 bytes; empty when none). */
void SpiceGlibGlue_GetUsbErrMsg(char *errMsg);

/* ---- clipboard ------------------------------------------------------------------------------- */

/* Keeps the two flags and the two caller-owned buffers (each >= 512 KiB, pinned for the life of
 * the process): guestClipboard receives the guest's text, hostClipboard holds the host's text. */
void SpiceGlibGlue_InitClipboard(int16_t enableClipboardToGuest, int16_t enableClipboardToClient,
                                 void *guestClipboard, void *hostClipboard);
/* Host -> guest: when allowed and in a session, the NUL-terminated text in hostClipboard becomes
 * the guest's clipboard text. Otherwise refused (logged). */
void SpiceGlibGlue_GrabGuestClipboard(void);
/* Logged only. */
void SpiceGlibGlue_ReleaseGuestClipboard(void);
/* Guest -> client: when allowed and in a session, writes the guest's clipboard text
 * NUL-terminated into guestClipboard, marks data available and returns 1; else returns 0. */
int SpiceGlibGlue_ClipboardGetData(void);
/* 1 once after ClipboardGetData wrote data, then 0. */
int SpiceGlibGlue_ClipboardDataAvailable(void);

/* ---- other ------------------------------------------------------------------------------------ */

/* Kept and logged only. */
void SpiceGlibGlue_InitWindowsEvents(void);
/* Kept and logged only (the simulated guest does not start programs on this machine). */
void SpiceGlibGlue_RunProgram(const char *path);

#endif
