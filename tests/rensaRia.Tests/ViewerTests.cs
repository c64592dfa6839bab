/*
 * Runs the client in direct mode against the SPICE glue, which writes what it receives to a log,
 * and checks drawing, mouse and size forwarding, retries, the viewer's menu entries, restrictions,
 * inactivity and the exit countdown. Input goes through xdotool and is held until a frame has
 * polled it, because the client reads keys and buttons once a frame. State is read from private
 * fields by reflection, and the glue log is compared from the point where each client started.
 * Most tests wait for a screen state first, then for the widgets of that state to be laid out,
 * before sending input.
 */
using System.Reflection;
using AppKit;
using Microsoft.Xna.Framework.Graphics;
using monoRensaRiaClient;
using monoRensaRiaClient.gui;
using monoRensaRiaClient.Screens;
using monoRensaRiaClient.Viewer;
using Game = monoRensaRiaClient.monoRensaRiaClient;

namespace rensaRia.Tests
{
	using static RunningClient;

	public class ViewerTests
	{
		/// <summary>
		/// Direct mode: the host and port go straight to the glue, which logs them as a connect
		/// line.
		/// </summary>
		static readonly string[] Direct = { "-h", "127.0.0.1", "-p", "5900" };

		/// <summary>
		/// The program polls mouse buttons and keys once a frame, and frames can be slow here: the
		/// input is held until the program has seen it.
		/// </summary>
		internal static void Hold(string[] down, Func<bool> seen, params string[] up)
		{
			// Only the press sequence refocuses the window; the release relies on the focus being
			// unchanged.
			RunningClient.XDoTool(new[] { "windowfocus", "--sync", "%1" }.Concat(down).ToArray());
			RunningClient.WaitFor(seen, 10);
			RunningClient.XDoTool(up);
		}

		static void Click(int x, int y, Func<bool> seen) =>
			Hold(new[] { "mousemove", "--window", "%1", x.ToString(), y.ToString(), "mousedown", "1" }, seen, "mouseup", "1");

		/// <summary>
		/// A button counts as clicked once a frame has seen it pressed, which sets its state to
		/// DOWN.
		/// </summary>
		static void Click(Button b) => Click(b.rectangle.Center.X, b.rectangle.Center.Y, () => b.state == Button.State.DOWN);

		static void ShiftKey(string key, Func<bool> seen) => Hold(new[] { "keydown", "shift", "keydown", key }, seen, "keyup", key, "keyup", "shift");

		/// <summary>The state is set before the menu has laid out its buttons; its mouse handling is set last.</summary>
		static void WaitForMenu(RunningClient client, ViewerScreenUILayer menu, bool open)
		{
			client.WaitFor(open ? Game.ScreenState.menuOnMain : Game.ScreenState.main);
			// The menu's mouse handling is set last, so waiting for defaultOnMouseDown to match
			// open means the layout is done.
			RunningClient.WaitFor(() => Field<WidgetsLayer>(menu, "widgetsLayer").defaultOnMouseDown == open, 10);
		}

		static void OpenMenu(RunningClient client, ViewerScreenUILayer menu)
		{
			ShiftKey("F9", () => client.State == Game.ScreenState.menuOnMain);
			WaitForMenu(client, menu, true);
		}

		[Fact]
		public void DirectModeShowsTheGuestAndSendsItTheMouse()
		{
			using (var client = new RunningClient(Direct.Concat(new[] { "-w", "secret", "-t", "Desk 7", "-s" }).ToArray()))
			{
				client.WaitFor(Game.ScreenState.main);
				Assert.Contains("connect host=127.0.0.1 port=5900 tls_port=-1 ws_port=-1 password=given", client.GlueLog);
				Assert.Equal("rensaRiaClient - Desk 7", client.Game.Window.Title);
				var viewer = client.Screen<ViewerScreen>("viewerScreen");
				// A 1024-wide display texture shows the guest's first frame has been drawn.
				RunningClient.WaitFor(() => Field<Texture2D>(viewer, "displayTexture")?.Width == 1024, 10);
				// At this size the click reaches the guest at the same coordinates: 300,200 in the
				// window is logged as 300,200.
				Click(300, 200, () => client.GlueLog.Contains("button 1 down at 300,200"));
				client.WaitForGlue("button 1 up at 300,200");
				Assert.True(viewer.ClientModeCursor);
				// The user's sizes reach the guest, a return to the first one too.
				RunningClient.XDoTool("windowsize", "%1", "900", "700");
				client.WaitForGlue("geometry x=0 y=0 w=900 h=700");
				RunningClient.XDoTool("windowsize", "%1", "1024", "768");
				client.WaitForGlue("geometry x=0 y=0 w=1024 h=768");
			}
		}

		[Fact]
		public void AConnectionEndedBeforeASessionShowsTheErrorAndRetryTriesAgain()
		{
			// Port 0 cannot be reached, so the connection ends before any session and the
			// connecting screen stays up.
			using (var client = new RunningClient("-h", "127.0.0.1", "-p", "0"))
			{
				client.WaitFor(Game.ScreenState.connectingGuest);
				var screen = client.Screen<ConnectingGuestScreen>("connectingGuestScreen");
				var retry = (Button)Field<WidgetsLayer>(screen, "widgetsLayer").getWidgets()[0];
				Func<bool> failed = () => retry.isEnabled && !Field<bool>(screen, "drawAnimation")
					&& Field<string>(screen, "errorMessage") == monoRensaRiaClient.Resources.Strings.err_Connection_closed;
				RunningClient.WaitFor(failed, 10);
				Click(retry);
				// One failure before the click and one after it make two "connect failed" lines,
				// which Split turns into three parts.
				RunningClient.WaitFor(() => client.GlueLog.Split("connect failed").Length == 3, 10);
				RunningClient.WaitFor(failed, 10);
				// The retry fails again without leaving the connecting screen.
				Assert.Equal(Game.ScreenState.connectingGuest, client.State);
			}
		}

		[Fact]
		public void MenuEntriesWorkAndASharedPrinterIsKept()
		{
			// No configuration yet, and this machine's printers (the glue's, shared by earlier clients) not shared.
			if (File.Exists(Client.ConfigFile))
				File.Delete(Client.ConfigFile);
			using (var client = new RunningClient(Direct))
			{
				client.WaitFor(Game.ScreenState.main);
				// Both printers are unshared first, so the config written at the end contains only
				// the one shared here.
				SpiceGlue.unsharePrinter("Office Laser");
				SpiceGlue.unsharePrinter("Lab Inkjet");
				var viewer = client.Screen<ViewerScreen>("viewerScreen");
				var menu = Field<ViewerScreenUILayer>(viewer, "uiLayer");
				Button[] entries = Field<Button[]>(menu, "menuEntries");
				// The buttons are laid out once the first frame has seen the window's size.
				RunningClient.WaitFor(() => Field<int>(viewer, "windowWidth") == 1024, 10);
				Button showMenu = Field<Button>(menu, "showMenuButton");
				// The menu button is clicked at y = 5, near the top edge of the window.
				Click(showMenu.rectangle.Center.X, 5, () => showMenu.state == Button.State.DOWN);
				WaitForMenu(client, menu, true);

				Button[] printers = Field<Button[]>(menu, "printerButtons");
				Assert.Equal(2, printers.Length);
				Click(printers[1]);
				client.WaitForGlue("printer shared: Office Laser");
				Click(Field<Button[]>(menu, "usbRedirButtons")[0]);
				client.WaitForGlue("USB shared: Flash Drive");
				// The second click must wait until the button shows as checked, or it would land
				// before the first share had taken effect.
				RunningClient.WaitFor(() => Field<Button[]>(menu, "usbRedirButtons")[0].Texture == Field<Texture2D>(menu, "buttonCheckedTexture"), 10);
				Click(Field<Button[]>(menu, "usbRedirButtons")[0]);
				client.WaitForGlue("USB unshared: Flash Drive");

				Click(entries[3]);
				client.WaitForGlue("key up scancode=1 ");
				WaitForMenu(client, menu, false);
				OpenMenu(client, menu);
				// A click away from every entry closes the menu: the layer has seen the press
				// while no entry is down.
				Click(500, 700, () => Field<bool>(Field<WidgetsLayer>(menu, "widgetsLayer"), "MousePressed") && entries.All(e => e.state != Button.State.DOWN));
				WaitForMenu(client, menu, false);

				bool minimised = false;
				NSApplication.SharedApplication.KeyWindow.DidMiniaturize += (s, e) => minimised = true;
				OpenMenu(client, menu);
				Click(entries[2]);
				WaitForMenu(client, menu, false);
				Assert.True(minimised);

				OpenMenu(client, menu);
				Click(entries[1]);
				WaitForMenu(client, menu, false);
				// The entry turns full screen on, and Shift+F8 then turns it off again.
				Assert.True(client.Game.graphics.IsFullScreen);
				ShiftKey("F8", () => !client.Game.graphics.IsFullScreen);

				OpenMenu(client, menu);
				Click(entries[0]);
				// The first entry ends the program, which then writes its config.
				Assert.True(client.Ended(20));
			}
			Global.ReadConfigFromFile();
			// Only the printer shared through the menu is saved.
			Assert.Equal(new[] { "Office Laser" }, Global.sharedPrintersInConfigFile);
		}

		[Fact]
		public void RestrictionsReachTheMenu()
		{
			using (var client = new RunningClient(Direct.Concat(new[] { "-R", "--dP" }).ToArray()))
			{
				client.WaitFor(Game.ScreenState.main);
				var viewer = client.Screen<ViewerScreen>("viewerScreen");
				var menu = Field<ViewerScreenUILayer>(viewer, "uiLayer");
				// -R turns showFMPInterface off and --dP turns showPowerEventsInterface off, while
				// USB redirection stays available.
				Assert.False(menu.showFMPInterface);
				Assert.True(menu.showUSBRedirInterface);
				Assert.False(Field<bool>(menu, "showPowerEventsInterface"));
				OpenMenu(client, menu);
				Assert.Empty(Field<Button[]>(menu, "printerButtons"));
				Assert.Equal(2, Field<Button[]>(menu, "usbRedirButtons").Length);

				// A desktop's restrictions, after the screen was set up.
				var desktop = new DesktopSecurityConfiguration { enable_usb_redir = false, inactivity_timeout = 600 };
				// After this call showFMPInterface is on again although -R had turned it off, so
				// the desktop's settings replace the command-line ones rather than adding to them.
				viewer.configureRestrictions(desktop);
				Assert.True(menu.showFMPInterface);
				Assert.False(menu.showUSBRedirInterface);
				Assert.True(Field<bool>(menu, "showPowerEventsInterface"));
				// The configuration object itself becomes Global.secParams, and its timeout
				// becomes the idle limit.
				Assert.Same(desktop, Global.secParams);
				Assert.Equal(600u, InactivityController.maxIdleSeconds);
			}
		}

		[Fact]
		public void InactivityShowsTheNoticeThenClosesTheSession()
		{
			// -I sets a 4 s idle limit, and the two idle-message options shorten the notice to 1 s
			// faded and 1 s fully shown.
			using (var client = new RunningClient(Direct.Concat(new[] { "-I", "4", "--ShowIdleMessageFadedSeconds", "1", "--ShowIdleMessageFullySeconds", "1" }).ToArray()))
			{
				client.WaitFor(Game.ScreenState.main);
				var notices = client.Screen<ViewerScreen>("viewerScreen").notificationController;
				RunningClient.WaitFor(() => Field<Notification>(notices, "CurrentShutdownNotification") != null, 10);
				// A click dismisses the shutdown notice.
				Click(300, 200, () => Field<Notification>(notices, "CurrentShutdownNotification") == null);

				client.WaitFor(Game.ScreenState.exiting, 15);
				client.WaitForGlue("end: disconnect");
				RunningClient.WaitFor(() => Global.connectionEnded, 5);
				var exit = client.Screen<ExitScreen>("exitScreen");
				// The ended session does not turn the message into the closing countdown.
				RunningClient.WaitFor(() => Field<string>(exit, "statusMessage") == monoRensaRiaClient.Resources.Strings.err_Program_closed_inactivity, 5);
				// The inactivity closing shows only a status message and sets no error.
				Assert.Null(Field<string>(exit, "errorMessage"));
			}
		}

		[Fact]
		public void SessionEndedByTheGuestCountsDownThenTheProgramClosesAndSavesItsConfig()
		{
			// -f starts in full screen, as the first assertion checks.
			using (var client = new RunningClient(Direct.Append("-f").ToArray()))
			{
				client.WaitFor(Game.ScreenState.main);
				Assert.True(client.Game.graphics.IsFullScreen);
				DateTime before = DateTime.UtcNow;
				SpiceGlue.SendPowerEvent(SpiceGlue.SPICE_POWER_EVENT_POWERDOWN);
				client.WaitFor(Game.ScreenState.exiting, 10);
				var clock = System.Diagnostics.Stopwatch.StartNew();
				var exit = client.Screen<ExitScreen>("exitScreen");
				// The countdown text contains "segundos", so its appearance marks the start of the
				// countdown.
				RunningClient.WaitFor(() => Field<string>(exit, "errorMessage")?.Contains("segundos") == true, 5);
				// A dead key, then a letter it does not combine with, on a screen with no field.
				Hold(new[] { "keydown", "apostrophe" }, () => Field<char>(Field<WidgetsLayer>(exit, "widgetsLayer"), "activeDiacriticalMark") == '´', "keyup", "apostrophe", "type", "x");
				// The exit screen has already left full screen by this point.
				Assert.False(client.Game.graphics.IsFullScreen);
				Assert.True(client.Ended(20));
				// The program may not close before about 9 s of the countdown have passed since
				// the exit screen appeared.
				Assert.True(clock.Elapsed.TotalSeconds >= 9, "closed before the countdown ended");
				// The config file's write time after the run shows it was saved on exit.
				Assert.True(File.GetLastWriteTimeUtc(Client.ConfigFile) >= before);
			}
		}

		[Fact]
		public void ALostConnectionLeavesTheOpenMenuForTheExitScreenCountdown()
		{
			using (var client = new RunningClient(Direct))
			{
				client.WaitFor(Game.ScreenState.main);
				OpenMenu(client, Field<ViewerScreenUILayer>(client.Screen<ViewerScreen>("viewerScreen"), "uiLayer"));
				// Setting connectionLost while the menu is open must still take the client to the
				// exit screen and start its countdown.
				Global.connectionLost = true;
				client.WaitFor(Game.ScreenState.exiting, 10);
				var exit = client.Screen<ExitScreen>("exitScreen");
				RunningClient.WaitFor(() => Field<string>(exit, "errorMessage")?.Contains("segundos") == true, 5);
			}
		}
	}
}
