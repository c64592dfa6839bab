/*
 * Declares the native entry points of the Spice glue library, all with the C calling convention,
 * and wraps those that need conversion. Strings going in become zero-terminated UTF-8 arrays,
 * pinned with fixed only for the length of each call. Strings coming back are read from fixed-size
 * byte buffers that the native side fills, then decoded as UTF-8 and cut at the first zero. The
 * input wrappers report activity to InactivityController before forwarding. Booleans become 1 or
 * 0, and native int flags become bools by testing for non-zero. The wrappers keep no state of
 * their own, so the order of list and get-next calls is left to callers.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using log4net.Appender;
using monoRensaRiaClient.Viewer;

namespace monoRensaRiaClient
{
    public static class SpiceGlue
    {
        private const string GLUE_LIB = "libspiceglue.0";

        /// <summary>
        /// These values pass unchanged to SpiceGlibGlue_SendPowerEvent; the power menu actions in
        /// AppDelegate use them.
        /// </summary>
        public const short SPICE_POWER_EVENT_RESET = 0;
        public const short SPICE_POWER_EVENT_SHUTDOWN = 1;
        public const short SPICE_POWER_EVENT_POWERDOWN = 2;

        [DllImport(GLUE_LIB, CallingConvention=CallingConvention.Cdecl)] public static extern void SpiceGlibGlue_InitializeLogging(int verbosityLevel);
        [DllImport(GLUE_LIB, CallingConvention=CallingConvention.Cdecl)] private static extern void SpiceGlibGlue_MainLoop();
        [DllImport(GLUE_LIB, CallingConvention=CallingConvention.Cdecl)] private unsafe static extern short SpiceGlibGlue_Connect(byte* h, byte* p, byte* tp, byte* ws, byte* pw, byte* cf, byte* cs, int sound);
        [DllImport(GLUE_LIB, CallingConvention=CallingConvention.Cdecl)] public static extern void SpiceGlibGlue_Disconnect();
        /// <summary>
        /// The cursor object is marked In and Out, so the values the native side writes into its
        /// width, height and hotspot fields are copied back.
        /// </summary>
        [DllImport(GLUE_LIB, CallingConvention=CallingConvention.Cdecl)] public static extern short SpiceGlibGlueGetCursor(uint previousCursorId, ref uint currentCursorId, ref uint showInClient,
                                                                                                 [In(), Out(), MarshalAs(UnmanagedType.LPStruct)] SpiceGlibGlueCursorData cursor,
                                                                                                 int[] buffer);
        [DllImport(GLUE_LIB, CallingConvention=CallingConvention.Cdecl)] public static extern void SpiceGlibSetWindowHwnd([In()] IntPtr hwnd);
        /// <summary>
        /// AppDelegate treats 0 as not connected and disables the power and Ctrl+Alt+Del items
        /// then.
        /// </summary>
        [DllImport(GLUE_LIB, CallingConvention=CallingConvention.Cdecl)] public static extern short SpiceGlibGlue_isConnected();
        [DllImport(GLUE_LIB, CallingConvention=CallingConvention.Cdecl)] public static extern int SpiceGlibRecalcGeometry(int x, int y, int w, int h);
        /// <summary>
        /// A blittable int[] is pinned and passed as a pointer to its first element, so native
        /// writes land directly in the managed array; width and height come back by reference.
        /// </summary>
        [DllImport(GLUE_LIB, CallingConvention=CallingConvention.Cdecl)] public static extern short SpiceGlibGlueUpdateDisplayData(int[] buffer, ref int width, ref int height);
        [DllImport(GLUE_LIB, CallingConvention=CallingConvention.Cdecl)] public static extern void SpiceGlibGlueSetDisplayBuffer(IntPtr display_buffer, int width, int height);
        [DllImport(GLUE_LIB, CallingConvention=CallingConvention.Cdecl)] public static extern short SpiceGlibGlueLockDisplayBuffer(ref int width, ref int height);
        [DllImport(GLUE_LIB, CallingConvention=CallingConvention.Cdecl)] public static extern void SpiceGlibGlueUnlockDisplayBuffer();
        [DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)] public static extern short SpiceGlibGlueIsDisplayBufferUpdated(int width, int height);
        [DllImport(GLUE_LIB, CallingConvention=CallingConvention.Cdecl)] public static extern short SpiceGlibGlueGetCursorPosition(ref int x, ref int y);
        [DllImport(GLUE_LIB, CallingConvention=CallingConvention.Cdecl)] public static extern short SpiceGlibGlueOnGainFocus();
        [DllImport(GLUE_LIB, CallingConvention=CallingConvention.Cdecl)] public static extern short SpiceGlibGlueOnLoseFocus();
        [DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl, CharSet=CharSet.Ansi)] private static extern short SpiceGlibGlueButtonEvent(int eventX, int eventY, short buttonId, short buttonState, short isDown);
        [DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl, CharSet=CharSet.Ansi)] private static extern short SpiceGlibGlueMotionEvent(int eventX, int eventY, short buttonState);
        [DllImport(GLUE_LIB, CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.Ansi)] private static extern short SpiceGlibGlueScrollEvent(short buttonState, short isDown);
        [DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)] private static extern void SpiceGlibGlue_SpiceKeyEvent(short isDown, int hardware_keycode);
        [DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)] private static extern void SpiceGlibGlue_SendPowerEvent(short powerEvent);
        [DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)] public static extern void SpiceGlibGlueInitializeGlue();
        [DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)] public static extern void SpiceGlibGlueGetLocalPrinterList();
        /// <summary>
        /// The native side writes the printer name into caller memory; getNextLocalPrinter supplies
        /// a 1,024-byte buffer.
        /// </summary>
        [DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)] private unsafe static extern void SpiceGlibGlueGetNextLocalPrinter(byte* printerName, out int isShared);
        [DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)] private unsafe static extern int SpiceGlibGlueSharePrinter(byte* printerName);
        [DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)] private unsafe static extern int SpiceGlibGlueUnsharePrinter(byte* printerName);
        [DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)] public static extern int SpiceGlibGlueRensaRiaIsAgentConnected();
        [DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)] private static extern void SpiceGlibGlue_GetUsbDeviceList();
        /// <summary>
        /// Returns an opaque handle for the device. GetNextUsbDevice stores it so that
        /// ShareUsbDevice and UnshareUsbDevice can pass it back.
        /// </summary>
        [DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)] private unsafe static extern IntPtr SpiceGlibGlue_GetNextUsbDevice(byte* devName, byte* devId, out int isShared, out int isEnabled, out int isOpPending);
        [DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)] private static extern int SpiceGlibGlue_isUsbDeviceListChanged();
        [DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)] private static extern void SpiceGlibGlue_ShareUsbDevice(IntPtr devHandler);
        [DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)] private static extern void SpiceGlibGlue_UnshareUsbDevice(IntPtr devHandler);
        [DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)] private static extern int SpiceGlibGlue_isUsbErrMsgChanged();
        [DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)] private unsafe static extern void SpiceGlibGlue_GetUsbErrMsg(byte* errMsg);

        [DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)] private static extern void SpiceGlibGlue_InitWindowsEvents();

        /// <summary>
        /// Receives the raw addresses of the two clipboard buffers rather than copies of them, so
        /// those buffers must stay pinned while the glue may use them.
        /// </summary>
        [DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)] private static extern void SpiceGlibGlue_InitClipboard(short enableClipboardToGuest, short enableClipboardToClient,
                                                                                                                                 IntPtr guestClipboard, IntPtr hostClipboard);
        /// <summary>
        /// StartClipboardPooling starts polling only when this returns 1, and the poll stops once
        /// SpiceGlibGlue_ClipboardDataAvailable returns 1.
        /// </summary>
        [DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)] public static extern int SpiceGlibGlue_ClipboardGetData();
        [DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)] public static extern int SpiceGlibGlue_ClipboardDataAvailable();
        [DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl, CharSet=CharSet.Ansi)] public static extern void SpiceGlibGlue_GrabGuestClipboard();
        [DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl, CharSet=CharSet.Ansi)] public static extern void SpiceGlibGlue_ReleaseGuestClipboard();
        [DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)] private unsafe static extern void SpiceGlibGlue_RunProgram(byte* path);


        /// <summary>
        /// Sizes the array one byte past the UTF-8 length and leaves that last byte at its default
        /// zero as the terminator. For example, "ab" gives {'a','b',0}, "é" gives three bytes, and
        /// "" gives a single zero byte, which is an empty C string. A null string returns null, and
        /// fixed over a null array gives a null pointer, so null reaches native code as NULL.
        /// </summary>
        private static byte[] toUTF8NullTerminatedBytes(string s)
        {
            if (s == null)
                return null;
            Byte[] utf8bytes = new Byte[System.Text.Encoding.UTF8.GetByteCount(s)+1];
            System.Text.Encoding.UTF8.GetBytes(s, 0, s.Length, utf8bytes, 0);
            return utf8bytes;
        }

        /// <summary>
        /// Pins all seven converted strings together and passes their addresses along with the
        /// sound flag. The pins end when the fixed block exits, so the pointers are valid only
        /// during the native call.
        /// </summary>
        public unsafe static short Connect(string host, string port, string tp, string ws, string pw, string cf, string cs, int sound)
        {
            fixed (byte* h = toUTF8NullTerminatedBytes(host), p = toUTF8NullTerminatedBytes(port), t = toUTF8NullTerminatedBytes(tp),
                         w = toUTF8NullTerminatedBytes(ws), k = toUTF8NullTerminatedBytes(pw), f = toUTF8NullTerminatedBytes(cf),
                         c = toUTF8NullTerminatedBytes(cs))
            {
                return SpiceGlibGlue_Connect(h, p, t, w, k, f, c, sound);
            }
        }

        public static void MainLoop()
        {
            SpiceGlibGlue_MainLoop();
        }

        /// <summary>
        /// Each input wrapper records activity with InactivityController before forwarding, so
        /// mouse, scroll and key input all count as user activity; SendPowerEvent below does not.
        /// </summary>
        public static short SpiceButtonEvent(int eventX, int eventY, short buttonId, short buttonState, short isDown)
        {
            InactivityController.receiveEvent();
            return SpiceGlibGlueButtonEvent(eventX, eventY, buttonId, buttonState, isDown);
        }

        public static short SpiceMotionEvent(int eventX, int eventY, short buttonState)
        {
            InactivityController.receiveEvent();
            return SpiceGlibGlueMotionEvent(eventX, eventY, buttonState);
        }

        public static short SpiceScrollEvent(short buttonState, short isDown)
        {
            InactivityController.receiveEvent();
            return SpiceGlibGlueScrollEvent(buttonState, isDown);
        }

        public static void SpiceKeyEvent(short isDown, int hardware_keycode)
        {
            InactivityController.receiveEvent();
            SpiceGlibGlue_SpiceKeyEvent(isDown, hardware_keycode);
        }

        public static void SendPowerEvent(short powerEvent)
        {
            SpiceGlibGlue_SendPowerEvent(powerEvent);
        }

        /// <summary>
        /// Fills a 1,024-byte buffer through the native call, then decodes all of it as UTF-8 and
        /// keeps the text before the first zero. For example, a buffer holding "Office" and then
        /// zeros yields "Office". If the native side writes no zero, all 1,024 bytes are decoded.
        /// </summary>
        public unsafe static void getNextLocalPrinter(out string printerName, out int isShared)
        {
            Program.log.DebugFormat("SpiceGlue.getNextLocalPrinter()");
            byte[] name = new byte[1024];
            fixed (byte *namePtr = name)
            {
                SpiceGlibGlueGetNextLocalPrinter(namePtr, out isShared);
            }
            printerName = System.Text.Encoding.UTF8.GetString(name);
            int pos = printerName.IndexOf('\0');
            if (pos >= 0)
                printerName = printerName.Substring(0, pos);
        }

        /// <summary>
        /// Returns the native result unchanged; a null name is passed as a null pointer.
        /// </summary>
        public unsafe static int sharePrinter(String printerName)
        {
            Program.log.DebugFormat("SpiceGlue.sharePrinter()");
            fixed (byte* printerNamePtr = toUTF8NullTerminatedBytes(printerName))
            {
                return SpiceGlibGlueSharePrinter(printerNamePtr);
            }
        }

        public unsafe static int unsharePrinter(String printerName)
        {
            Program.log.DebugFormat("SpiceGlue.unsharePrinter()");
            fixed (byte* printerNamePtr = toUTF8NullTerminatedBytes(printerName))
            {
                return SpiceGlibGlueUnsharePrinter(printerNamePtr);
            }
        }

        public static void GetUsbDeviceList()
        {
            SpiceGlibGlue_GetUsbDeviceList();
        }

        /// <summary>
        /// Uses 1,024 bytes for the name and 32 bytes for the id, and cuts each at its first zero
        /// after UTF-8 decoding. The three int flags become bools by testing for non-zero, so 2
        /// reads as true just as 1 does. The returned handle is kept for later share or unshare
        /// calls.
        /// </summary>
        public unsafe static void GetNextUsbDevice(out UsbDeviceInfo dev)
        {
            Byte[] name = new Byte[1024];
            Byte[] id = new Byte[32];
            Int32 isShared;
            Int32 isEnabled;
            Int32 isOpPending;
            IntPtr devHandler;

            fixed (byte* namePtr = name, idPtr = id)
            {
                devHandler = SpiceGlibGlue_GetNextUsbDevice(namePtr, idPtr, out isShared, out isEnabled, out isOpPending);
            }

            dev = new UsbDeviceInfo();
            dev.name = System.Text.Encoding.UTF8.GetString(name);
            int pos = dev.name.IndexOf('\0');
            if (pos >= 0)
                dev.name = dev.name.Substring(0, pos);

            dev.id = System.Text.Encoding.UTF8.GetString(id);
            pos = dev.id.IndexOf('\0');
            if (pos >= 0)
                dev.id = dev.id.Substring(0, pos);

            dev.devHandler = devHandler;
            dev.isShared = (isShared != 0);
            dev.isEnabled = (isEnabled != 0);
            dev.isOpPending = (isOpPending != 0);
        }

        /// <summary>
        /// Any non-zero native result counts as changed.
        /// </summary>
        public static bool IsUsbDeviceListChanged()
        {
            return (SpiceGlibGlue_isUsbDeviceListChanged() != 0);
        }

        public static void ShareUsbDevice(IntPtr devHandler)
        {
            SpiceGlibGlue_ShareUsbDevice(devHandler);
        }

        public static void UnshareUsbDevice(IntPtr devHandler)
        {
            SpiceGlibGlue_UnshareUsbDevice(devHandler);
        }

        public static bool IsUsbErrMsgChanged()
        {
            return (SpiceGlibGlue_isUsbErrMsgChanged() != 0);
        }

        /// <summary>
        /// Same buffer pattern as getNextLocalPrinter: 1,024 bytes, decoded as UTF-8 and cut at the
        /// first zero.
        /// </summary>
        public unsafe static void GetUsbErrMsg(out string errMsg)
        {
            Program.log.DebugFormat("SpiceGlue.GetUsbErrMsg()");
            Byte[] errMsgBin = new Byte[1024];
            fixed (byte* errMsgPtr = errMsgBin)
            {
                SpiceGlibGlue_GetUsbErrMsg(errMsgPtr);
            }
            errMsg = System.Text.Encoding.UTF8.GetString(errMsgBin);
            int pos = errMsg.IndexOf('\0');
            if (pos >= 0)
                errMsg = errMsg.Substring(0, pos);
        }

        public static void InitWindowsEvents()
        {
            SpiceGlibGlue_InitWindowsEvents();
        }

        /// <summary>
        /// Maps each direction flag to 1 or 0 before the call; AppDelegate passes the addresses of
        /// its two pinned buffers.
        /// </summary>
        public static void InitClipboard(bool enableClipboardToGuest, bool enableClipboardToClient, IntPtr guestClipboard, IntPtr hostClipboard)
        {
            short enableToGuest = enableClipboardToGuest ? (short)1 : (short)0;
            short enableToClient = enableClipboardToClient ? (short)1 : (short)0;
            SpiceGlibGlue_InitClipboard(enableToGuest, enableToClient, guestClipboard, hostClipboard);
        }

        /// <summary>
        /// Adds the terminator by appending "\0" instead of using toUTF8NullTerminatedBytes. So a
        /// null path concatenates to "\0" and reaches native code as a one-byte empty string, not
        /// as a null pointer.
        /// </summary>
        public unsafe static void runProgram(string path)
        {
            fixed (byte* pathPtr = System.Text.Encoding.UTF8.GetBytes(path + "\0"))
            {
                SpiceGlibGlue_RunProgram(pathPtr);
            }
        }

        /// <summary>
        /// Sequential layout keeps the four 32-bit fields in declaration order, and that order is
        /// the layout exchanged with SpiceGlibGlueGetCursor.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class SpiceGlibGlueCursorData
        {
            public UInt32 width;
            public UInt32 height;
            public UInt32 hot_x;
            public UInt32 hot_y;
        }

        /// <summary>
        /// Filled by GetNextUsbDevice. devHandler is the opaque native handle to pass back to
        /// ShareUsbDevice or UnshareUsbDevice.
        /// </summary>
        public class UsbDeviceInfo
        {
            public Boolean isShared;
            public Boolean isEnabled;
            public Boolean isOpPending;
            public String name;
            public String id;
            public IntPtr devHandler;
        }
    }
}
