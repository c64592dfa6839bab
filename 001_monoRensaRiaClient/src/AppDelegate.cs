/*
 * Starts the viewer on macOS and links it to AppKit. On launch it points GStreamer at the bundle's
 * resources, builds the client from the Global settings, picks its program mode and runs it. It
 * also pins two 512 KiB byte buffers so native glue code can use them at fixed addresses.
 * InitClipboard hands those addresses over, StartClipboardPooling copies guest clipboard text to
 * the general pasteboard, and RefreshClipboard copies pasteboard text the other way. Menu actions
 * send power events or Ctrl+Alt+Del, or show or hide the pointer, and validateMenuItem disables
 * items the current state doesn't allow.
 */
using System;
using Foundation;
using AppKit;
using System.IO;
using monoRensaRiaClient.Viewer;
using System.Runtime.InteropServices;


namespace monoRensaRiaClient
{
	[Register ("AppDelegate")]
	public class AppDelegate : NSApplicationDelegate
	{
		/// <summary>
		/// Static so that the static clipboard methods and menu validation reach the same client;
		/// it stays null until DidFinishLaunching creates it.
		/// </summary>
		static monoRensaRiaClient game;
		static string applicationPath;

		/// <summary>
		/// Each buffer holds 524,288 bytes. RefreshClipboard keeps room for a terminating zero, so
		/// host text is cut to 524,287 bytes.
		/// </summary>
		const int CB_SIZE = 512*1024;
		static byte[] guestClipboardBuffer;
		static byte[] hostClipboardBuffer;
		/// <summary>
		/// These handles keep the two buffers at fixed addresses for the native glue. They are
		/// allocated in DidFinishLaunching, so InitClipboard must not run before it.
		/// </summary>
		static GCHandle guestClipboard;
		static GCHandle hostClipboard;
		static NSTimer clipboardTimer;
		static string[] pboardTypes = { "NSStringPboardType" };

		[Outlet]
		AppKit.NSMenuItem hideMouseMenu { get; set; }

		[Outlet]
		AppKit.NSMenu localPrintersMenu { get; set; }

		[Outlet]
		AppKit.NSMenuItem poweroffGuestMenu { get; set; }

		[Outlet]
		AppKit.NSMenuItem resetGuestMenu { get; set; }

		[Outlet]
		AppKit.NSMenuItem sendCtrlAltDelMenu { get; set; }

		[Outlet]
		AppKit.NSMenuItem showMouseMenu { get; set; }

		[Outlet]
		AppKit.NSMenuItem shutdownGuestMenu { get; set; }

		[Action ("hideMouseAction:")]
		void hideMouseAction (Foundation.NSObject sender)
		{
			game.IsMouseVisible = false;
		}

		[Action ("newSessionAction:")]
		void newSessionAction (Foundation.NSObject sender)
		{
		}

		[Action ("poweroffGuestAction:")]
		void poweroffGuestAction (Foundation.NSObject sender)
		{
			SpiceGlue.SendPowerEvent(SpiceGlue.SPICE_POWER_EVENT_POWERDOWN);
		}

		[Action ("resetGuestAction:")]
		void resetGuestAction (Foundation.NSObject sender)
		{
			SpiceGlue.SendPowerEvent(SpiceGlue.SPICE_POWER_EVENT_RESET);
		}

		[Action ("sendCtrlAltDelAction:")]
		void sendCtrlAltDelAction (Foundation.NSObject sender)
		{
			KeyBoardDevice.sendKeyPresses(KeyBoardDevice.CTRL_ALT_DEL);
		}

		[Action ("showMouseAction:")]
		void showMouseAction (Foundation.NSObject sender)
		{
			game.IsMouseVisible = true;
		}

		[Action ("shutdownGuestAction:")]
		void shutdownGuestAction (Foundation.NSObject sender)
		{
			SpiceGlue.SendPowerEvent(SpiceGlue.SPICE_POWER_EVENT_SHUTDOWN);
		}

		void ReleaseDesignerOutlets ()
		{
			if (hideMouseMenu != null) {
				hideMouseMenu.Dispose ();
				hideMouseMenu = null;
			}

			if (localPrintersMenu != null) {
				localPrintersMenu.Dispose ();
				localPrintersMenu = null;
			}

			if (poweroffGuestMenu != null) {
				poweroffGuestMenu.Dispose ();
				poweroffGuestMenu = null;
			}

			if (resetGuestMenu != null) {
				resetGuestMenu.Dispose ();
				resetGuestMenu = null;
			}

			if (showMouseMenu != null) {
				showMouseMenu.Dispose ();
				showMouseMenu = null;
			}

			if (shutdownGuestMenu != null) {
				shutdownGuestMenu.Dispose ();
				shutdownGuestMenu = null;
			}

			if (sendCtrlAltDelMenu != null) {
				sendCtrlAltDelMenu.Dispose ();
				sendCtrlAltDelMenu = null;
			}
		}

		public AppDelegate ()
		{
			applicationPath = NSBundle.MainBundle.ExecutablePath;
		}
		
        public override void DidFinishLaunching (NSNotification notification)
        {
			//
			// Fix gstreamer libs
			//

			// Sets the GStreamer plugin path
			string pluginPath = NSBundle.MainBundle.ResourcePath;
			// GStreamer reads these variables when it initializes, so they are set before the
			// client is created below.
			System.Environment.SetEnvironmentVariable("GST_PLUGIN_PATH_1_0", pluginPath);
			Program.log.WarnFormat("Mac: GST_PLUGIN_PATH_1_0 == {0}", pluginPath);
			string pluginScanner = pluginPath + Path.DirectorySeparatorChar + "gst-plugin-scanner";
			//Sets the GStreamer plugin scanner location
			System.Environment.SetEnvironmentVariable("GST_PLUGIN_SCANNER", pluginScanner);
			Program.log.WarnFormat("Mac: GST_PLUGIN_SCANNER == {0}", pluginScanner);

			game = new monoRensaRiaClient();
			guestClipboardBuffer = new byte[CB_SIZE];
			guestClipboard = GCHandle.Alloc(guestClipboardBuffer, GCHandleType.Pinned);

			hostClipboardBuffer = new byte[CB_SIZE];
			hostClipboard = GCHandle.Alloc(hostClipboardBuffer, GCHandleType.Pinned);
			if (Global.windowTitle != null) {
				game.WindowTitle = Global.windowTitle;
			}

			if (Global.flexUser != "" || Global.flexPassword != "") {
				game.setParameterCredentials (Global.flexUser, Global.flexPassword);
			}
			if (Global.flexManager != "") {
				Global.setManagerParameters (Global.flexManager, Global.flexManagerPort, Global.flexWebSocket);
			}

			// In client mode no direct guest connection is configured here. The viewer also gets
			// true where the other branch passes Global.isFullscreen.
			if (Global.flexClientMode)
			{
				game.configureViewer (true, Global.showFPS, Global.secParams);
				game.setProgramMode(ProgramModeType.rensaRiaClient);
			}
			else
			{
				game.configureGuestConnection (Global.conConfig);
				game.configureViewer (Global.isFullscreen, Global.showFPS, Global.secParams);
				game.setProgramMode(ProgramModeType.spiceClient);
			}

			// A value of zero leaves the InactivityController default in place.
			if (Global.maxIdleTime != 0)
				InactivityController.maxIdleSeconds = Global.maxIdleTime;

			// This runs after the branch above, so the configuration screen overrides whichever
			// mode was just set.
			if (Global.openConfigureScreen)
			{
				game.setProgramMode(ProgramModeType.config);
			}
			NSApplication.SharedApplication.RequestUserAttention(NSRequestUserAttentionType.CriticalRequest);
			
            game.Run();
		}

		public override bool ApplicationShouldTerminateAfterLastWindowClosed (NSApplication sender)
		{
			return true;
		}

		/// <summary>
		/// Hands the pinned buffers to the glue for the session, with the directions the
		/// restrictions allow.
		/// </summary>
		public static void InitClipboard(bool toGuest, bool toClient)
		{
			SpiceGlue.InitClipboard(toGuest, toClient, guestClipboard.AddrOfPinnedObject(), hostClipboard.AddrOfPinnedObject());
		}

		/// <summary>
		/// Asks the glue for guest clipboard data. Only when that call returns 1 does it replace
		/// any running poll with a 50 ms repeating timer. On each tick the timer checks whether the
		/// data has arrived; once it has, the timer stops itself and the text up to the first zero
		/// byte goes on the general pasteboard. Example: a buffer starting with 'abc' and then 0
		/// gives length 3 and the string "abc". If there is no zero byte, the whole 524,288-byte
		/// buffer is used.
		/// </summary>
		public static void StartClipboardPooling()
		{
			int ret = SpiceGlue.SpiceGlibGlue_ClipboardGetData();
			if (ret == 1)
			{
				StopClipboardPooling();
				clipboardTimer = NSTimer.CreateRepeatingScheduledTimer(
						TimeSpan.FromMilliseconds(50),
						(NSTimer obj) => {
							int ret2 = SpiceGlue.SpiceGlibGlue_ClipboardDataAvailable();
							if (ret2 == 1)
							{
								clipboardTimer.Invalidate();

								int length = 0;
								foreach (byte b in guestClipboardBuffer)
								{
									if (b == 0)
										break;
									length++;
								}
								string guestData = System.Text.Encoding.ASCII.GetString(guestClipboardBuffer);
								guestData = guestData.Substring(0, length);
								Program.log.DebugFormat("CB: Guest clipboard contains {0}", guestData);
								// Declaring the type first claims and clears the pasteboard, and
								// SetStringForType needs that before it can store the string.
								NSPasteboard.GeneralPasteboard.DeclareTypes(pboardTypes, null);
								NSPasteboard.GeneralPasteboard.SetStringForType(guestData, pboardTypes[0]);
							}
							return;
						});
			}
		}

		public static void StopClipboardPooling()
		{
			//
			// Stop the timer; ignore if timer has not been created yet.
			//
			if (clipboardTimer != null)
				clipboardTimer.Invalidate();
		}

		/// <summary>
		/// Copies host pasteboard text into the pinned host buffer, then tells the glue to grab the
		/// guest clipboard. A null result, meaning there is no string on the pasteboard, returns
		/// before the glue is called. Longer text is cut so the terminating zero always fits. For
		/// example, a 600,000-byte string keeps 524,287 bytes, with the zero at index 524,287.
		/// </summary>
		public static void RefreshClipboard()
		{
			string hostData = NSPasteboard.GeneralPasteboard.GetStringForType(pboardTypes[0]);
			Program.log.DebugFormat("CB: Host clipboard contains {0}", hostData);
			if (hostData == null)
				return;

			byte[] hostBytes = System.Text.Encoding.ASCII.GetBytes(hostData);
			int size = hostBytes.Length;
			if (size > CB_SIZE - 1)
				size = CB_SIZE - 1;
			Array.Copy(hostBytes, hostClipboardBuffer, size);
			hostClipboardBuffer[size] = 0;
			SpiceGlue.SpiceGlibGlue_GrabGuestClipboard();
		}

		/// <summary>
		/// AppKit calls this before showing each item, and returning false disables it. Every item
		/// checked here is disabled while the client is null. The show and hide pointer items are
		/// enabled only for the opposite of the current state. Power items need both
		/// enable_power_actions and a live connection, while Ctrl+Alt+Del needs only a connection.
		/// </summary>
		[Export("validateMenuItem:")]
		public bool validateMenuItem (NSMenuItem menuItem)
		{
			if (game == null)
				return false;

			if (menuItem == this.showMouseMenu && game.IsMouseVisible)
				return false;

			if (menuItem == this.hideMouseMenu && !game.IsMouseVisible)
				return false;

			if (menuItem == this.resetGuestMenu)
			{
				if (!Global.secParams.enable_power_actions || SpiceGlue.SpiceGlibGlue_isConnected() == 0)
					return false;
			}

			if (menuItem == this.shutdownGuestMenu)
			{
				if (!Global.secParams.enable_power_actions || SpiceGlue.SpiceGlibGlue_isConnected() == 0)
					return false;
			}

			if (menuItem == this.poweroffGuestMenu)
			{
				if (!Global.secParams.enable_power_actions || SpiceGlue.SpiceGlibGlue_isConnected() == 0)
					return false;
			}

			if (menuItem == this.sendCtrlAltDelMenu)
			{
				if (SpiceGlue.SpiceGlibGlue_isConnected() == 0)
					return false;
			}

			return true;
		}
	}
}
