using System.Diagnostics;
using AppKit;
using monoRensaRiaClient;
using Game = monoRensaRiaClient.monoRensaRiaClient;

namespace rensaRia.Tests
{
	/// <summary>The host's side of a session: the application menu, the keyboard and the clipboard.</summary>
	public class HostTests
	{
		/// <summary>A client started in direct mode, once its viewer has entered the session.</summary>
		internal static RunningClient Start(params string[] args)
		{
			// The direct-mode host and port come first, and each test's own arguments are appended
			// after them.
			var client = new RunningClient(new[] { "-h", "127.0.0.1", "-p", "5900" }.Concat(args).ToArray());
			client.WaitFor(Game.ScreenState.main);
			// The state is main before the viewer's enterScreen has run; the keyboard monitor and the
			// clipboard are set up there, the clipboard last.
			client.WaitForGlue("clipboard init");
			return client;
		}

		/// <summary>
		/// Finds the item by title inside the submenu of the main menu's top-level item; the nib
		/// loader makes that main menu from the menu marked systemMenu="main".
		/// </summary>
		static NSMenuItem Item(string menu, string title) =>
			NSApplication.SharedApplication.MainMenu.ItemWithTitle(menu).Submenu.ItemWithTitle(title);

		static void Key(NSEventType type, ushort keyCode, NSEventModifierMask flags = 0) =>
			NSApplication.SharedApplication.SendEvent(NSEvent.KeyEvent(type, flags, keyCode));

		/// <summary>
		/// Keeps the glue lines that contain ": key " and cuts each at "key", so an entry reads
		/// like "key down scancode=30 (0x1e)".
		/// </summary>
		static string[] KeyLines(RunningClient client) =>
			client.GlueLog.Split('\n').Where(l => l.Contains(": key ")).Select(l => l.Substring(l.IndexOf(": key ") + 2)).ToArray();

		/// <summary>X input focus to the game window, or to the root window (there is no window manager).</summary>
		static void Focus(bool game)
		{
			// --sync makes xdotool wait until this process has a visible window and the focus has
			// moved, and %1 takes the first window found; WaitForExit keeps the test from going on
			// before the change.
			using (Process p = Process.Start("sh", new[] { "-c", game
				? "xdotool search --sync --all --onlyvisible --pid " + Environment.ProcessId + " --name . windowfocus --sync %1"
				: "xdotool windowfocus $(xwininfo -root | awk '/Window id/ {print $4}')" }))
				p.WaitForExit();
		}

		static void EndSession(RunningClient client)
		{
			// Disconnecting in the glue ends the session, and waiting for exiting makes the later
			// checks run after it.
			SpiceGlue.SpiceGlibGlue_Disconnect();
			client.WaitFor(Game.ScreenState.exiting);
		}

		[Fact]
		public void MenuReachesTheGuestOnlyDuringASession()
		{
			using (var client = Start())
			{
				// Each item that acts returns true, and the glue's log line confirms the guest got
				// it.
				Assert.True(Item("Guest", "Send Ctrl+Alt+Del").PerformAction());
				client.WaitForGlue("guest received Ctrl+Alt+Del");
				Assert.True(Item("Guest", "Reset").PerformAction());
				client.WaitForGlue("guest rebooted");
				Assert.True(Item("Mouse", "Show Mouse").PerformAction());
				Assert.True(client.Game.IsMouseVisible);
				Assert.True(Item("Mouse", "Hide Mouse").PerformAction());
				Assert.False(client.Game.IsMouseVisible);
				Assert.True(Item("Guest", "Power Off").PerformAction());
				client.WaitForGlue("power off: guest goes down");
				client.WaitFor(Game.ScreenState.exiting);
				// Once the client is exiting, every Guest item, Shut Down included, must refuse.
				foreach (string title in new[] { "Send Ctrl+Alt+Del", "Reset", "Shut Down", "Power Off" })
					Assert.False(Item("Guest", title).PerformAction());
				// No glue line may report a power event or a key as ignored, which would mean one
				// was sent outside the session.
				Assert.DoesNotMatch("(power event|key) .*ignored", client.GlueLog);
			}
		}

		[Fact]
		public void MenuRefusesPowerActionsWhenNotAllowedAndTheMouseStateItHas()
		{
			// Under --dP the three power items refuse and no power event reaches the glue, while
			// Ctrl+Alt+Del still goes through.
			using (var client = Start("--dP"))
			{
				foreach (string title in new[] { "Reset", "Shut Down", "Power Off" })
					Assert.False(Item("Guest", title).PerformAction());
				Assert.True(Item("Guest", "Send Ctrl+Alt+Del").PerformAction());
				Assert.True(Item("Mouse", "Show Mouse").PerformAction());
				// A mouse item acts only when it changes the state, so a second Show or Hide in a
				// row returns false.
				Assert.False(Item("Mouse", "Show Mouse").PerformAction());
				Assert.True(Item("Mouse", "Hide Mouse").PerformAction());
				Assert.False(Item("Mouse", "Hide Mouse").PerformAction());
				Assert.DoesNotContain("power event", client.GlueLog);
			}
		}

		[Fact]
		public void KeyEventsReachTheGuestAsScancodesDuringTheSessionOnly()
		{
			using (var client = Start())
			{
				Key(NSEventType.KeyDown, 0);                                              // A
				Key(NSEventType.KeyUp, 0);
				Key(NSEventType.FlagsChanged, 56, NSEventModifierMask.ShiftKeyMask);     // Shift
				Key(NSEventType.FlagsChanged, 56);
				Key(NSEventType.FlagsChanged, 57, NSEventModifierMask.AlphaShiftKeyMask); // Caps Lock on
				// Key code 52 has no scancode and 200 lies past the table, so neither adds a key
				// line.
				Key(NSEventType.KeyDown, 52);                                             // no scancode
				Key(NSEventType.KeyDown, 200);                                            // out of the table
				// Mac codes 0, 56 and 57 become scancodes 30, 42 and 58; FlagsChanged with the
				// modifier bit is a press, without it a release, and Caps Lock on alone yields
				// both.
				Assert.Equal(new[] { "key down scancode=30 (0x1e)", "key up scancode=30 (0x1e)",
					"key down scancode=42 (0x2a)", "key up scancode=42 (0x2a)",
					"key down scancode=58 (0x3a)", "key up scancode=58 (0x3a)" }, KeyLines(client));
				EndSession(client);
				Key(NSEventType.KeyDown, 0);
				// The key pressed after the session ended adds no line, so the count stays at six.
				Assert.Equal(6, KeyLines(client).Length);
			}
		}

		[Fact]
		public void ClipboardFollowsTheFocusBothWays()
		{
			// The pasteboard is filled before the client starts, so the text is waiting when the
			// game window first gets the focus.
			NSPasteboard.GeneralPasteboard.DeclareTypes(new[] { "NSStringPboardType" }, null);
			NSPasteboard.GeneralPasteboard.SetStringForType("from the host", "NSStringPboardType");
			using (var client = Start())
			{
				Focus(true);
				// Gaining focus sends the host text to the guest: "from the host" is 13 bytes.
				client.WaitForGlue("clipboard host->guest 13 bytes: \"from the host\"");
				NSPasteboard.GeneralPasteboard.SetStringForType("changed", "NSStringPboardType");
				Focus(false);
				// The pasteboard was changed while the game had the focus; losing the focus brings
				// back the guest's clipboard, which still holds the text sent in.
				RunningClient.WaitFor(() => NSPasteboard.GeneralPasteboard.GetStringForType("NSStringPboardType") == "from the host", 10);
			}
		}

		[Fact]
		public void ClipboardStaysWhereTheRestrictionsSay()
		{
			NSPasteboard.GeneralPasteboard.DeclareTypes(new[] { "NSStringPboardType" }, null);
			NSPasteboard.GeneralPasteboard.SetStringForType("host text", "NSStringPboardType");
			using (var client = Start("--disableClipboardToGuest", "--disableClipboardToClient"))
			{
				Focus(true);
				client.WaitForGlue("focus gained");
				Focus(false);
				client.WaitForGlue("focus lost");
				Focus(true);
				// Each focus change is seen in a later frame than the one before, with its clipboard work.
				RunningClient.WaitFor(() => client.GlueLog.Split("focus gained").Length == 3, 10);
				Assert.DoesNotContain("clipboard host->guest", client.GlueLog);
				Assert.DoesNotContain("clipboard guest->client", client.GlueLog);
				// With both directions disabled, no clipboard line is logged and the host text
				// stays on the pasteboard.
				Assert.Equal("host text", NSPasteboard.GeneralPasteboard.GetStringForType("NSStringPboardType"));
			}
		}
	}
}
