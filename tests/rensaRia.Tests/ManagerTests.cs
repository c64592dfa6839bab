/*
 * Runs the client against a Python manager process (StandIn) and drives it through X input,
 * reflection on private fields and xdotool to check terminal mode, login, desktop selection and
 * the FlexManager answers. Each test starts its managers first and its client second, and disposes
 * them in reverse order, so a client never outlives the manager it talks to. Serve supplies an
 * HTTPS endpoint whose canned bodies are handed out one per connection, in order. The last test
 * checks addRestrictions directly, with no client or server.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Xna.Framework.Input;
using monoRensaRiaClient;
using monoRensaRiaClient.gui;
using monoRensaRiaClient.Screens;
using Strings = monoRensaRiaClient.Resources.Strings;
using Game = monoRensaRiaClient.monoRensaRiaClient;

namespace rensaRia.Tests
{
	using static RunningClient;

	/// <summary>The manager's jobs (terminal mode, login, desktop selection) against stubs/manager.</summary>
	public class ManagerTests
	{
		const BindingFlags Any = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

		/// <summary>
		/// With freshConfig the config file is deleted before the client starts, so the client
		/// begins from its defaults; the login test relies on this for full screen being on.
		/// </summary>
		internal static RunningClient Start(bool freshConfig, params string[] args)
		{
			if (freshConfig && File.Exists(Client.ConfigFile))
				File.Delete(Client.ConfigFile);
			return new RunningClient(args);
		}

		/// <summary>
		/// errorMessage wins when set; statusMessage is read only when errorMessage is null, so a
		/// screen showing both reports the error.
		/// </summary>
		internal static string Message(FormScreen s) => Field<string>(s, "errorMessage") ?? Field<string>(s, "statusMessage");
		internal static Widget[] Widgets(object s) => Field<WidgetsLayer>(s, "widgetsLayer").getWidgets();

		/// <summary>
		/// The desktop list is taken to be the first widget of the desktop selection screen; the
		/// cast throws if it is not a SelectList.
		/// </summary>
		static SelectList List(RunningClient c) => (SelectList)Widgets(c.Screen<DesktopSelectionScreen>("desktopSelectionScreen"))[0];
		static SelectCell[] Cells(RunningClient c) => Field<SelectCell[]>(List(c), "cells");

		/// <summary>A click on a desktop; in the game's first 500 ms a single click counts as a double click (SelectList).</summary>
		static void ChooseDesktop(RunningClient c, string name, bool doubleClick)
		{
			// Waits until the game clock passes 600 ms, past the 500 ms window in which a single
			// click would count as a double one.
			RunningClient.WaitFor(() => Field<Microsoft.Xna.Framework.GameTime>(c.Game, "_gameTime").TotalGameTime.TotalMilliseconds > 600, 10);
			// Single throws when no cell or more than one cell carries the name, so the test stops
			// on an unexpected list.
			var r = Cells(c).Single(cell => cell.name == name).rectangle;
			// The 0.1 s sleeps keep each button state down and up long enough for a frame to poll
			// it.
			var click = new[] { "mousedown", "1", "sleep", "0.1", "mouseup", "1", "sleep", "0.1" };
			// For a double click the same down/up sequence is appended a second time; %1 is the
			// window that XDoTool's search put first.
			RunningClient.XDoTool(new[] { "windowfocus", "--sync", "%1", "mousemove", "--window", "%1", r.Center.X.ToString(), r.Center.Y.ToString() }
				.Concat(click).Concat(doubleClick ? click : new string[0]).ToArray());
		}

		/// <summary>
		/// The extra arguments come after the host and port, which point at the StandIn's actual
		/// port.
		/// </summary>
		static string[] ManagerArgs(StandIn manager, params string[] more) => new[] { "-H", "127.0.0.1", "-P", manager.Port.ToString() }.Concat(more).ToArray();

		[Fact]
		public void TerminalModeRetriesAnUnreachableManagerThenListsDesktopsWithoutLogin()
		{
			// The first manager is started only to obtain a free port and is stopped at once, so
			// the client's first requests reach nothing.
			int port;
			using (var gone = new StandIn("manager/manager.py", "--port", "0", "--auth-mode", "none"))
				port = gone.Port;
			using (var client = Start(true, "-H", "127.0.0.1", "-P", port.ToString()))
			{
				var screen = client.Screen<ConnectingManagerScreen>("connectingManagerScreen");
				// The error text can carry more after its fixed start, so only its prefix is
				// compared.
				RunningClient.WaitFor(() => Message(screen)?.StartsWith(Strings.err_requesting_manager) == true, 30);
				// The new manager listens on the same port, so the retry that follows can reach
				// it.
				using (var manager = new StandIn("manager/manager.py", "--port", port.ToString(), "--auth-mode", "none"))
				{
					client.Click(400, 403);
					client.WaitFor(Game.ScreenState.desktopSelection);
					Assert.Equal(new[] { "Kiosk Desktop 1", "Kiosk Desktop 2" }, Cells(client).Select(cell => cell.name));
					// Terminal mode with auth-mode none sends no user: the manager logs a null
					// username.
					Assert.Contains("\"username\": null", manager.Log);
				}
			}
		}

		[Fact]
		public void LoginClearsAWrongPasswordThenListsTheDesktopsAndKeepsTheFullScreenChoice()
		{
			// Without --auth-mode the manager asks for a login, so the client stops on the
			// authentication screen.
			using (var manager = new StandIn("manager/manager.py", "--port", "0"))
			using (var client = Start(true, ManagerArgs(manager)))
			{
				client.WaitFor(Game.ScreenState.userAuthentication);
				var screen = client.Screen<UserAuthenticationScreen>("userAuthenticationScreen");
				var user = (TextEdit)Widgets(screen)[0];
				var password = (TextEdit)Widgets(screen)[1];
				// Dead keys with one Shift or Alt: Shift+[ a, Shift+' o, Alt+; a.
				var layer = Field<WidgetsLayer>(screen, "widgetsLayer");
				// Each dead key types its own character and then combines with the next letter:
				// Shift+[ gives '{' then 'â', Shift+' gives '"' then 'ö', Alt+; gives ';' then
				// 'ã'.
				foreach (var (modifier, key, mark, letter) in new[] { ("shift", "bracketleft", '^', "a"), ("shift", "apostrophe", '\u00a8', "o"), ("alt", "semicolon", '~', "a") })
					ViewerTests.Hold(new[] { "keydown", modifier, "keydown", key }, () => Field<char>(layer, "activeDiacriticalMark") == mark, "keyup", key, "keyup", modifier, "type", letter);
				RunningClient.WaitFor(() => user.GetText().EndsWith("\u00e3"), 10);
				Assert.Equal("{\u00e2\"\u00f6;\u00e3", user.GetText());

				// Enter pressed twice while the request is still pending sends it once.
				var silent = new TcpListener(IPAddress.Loopback, 0);
				silent.Start();
				// Points the client at a listener that accepts connections but never answers, so
				// the request stays pending while Enter is pressed again.
				Global.setManagerParameters("127.0.0.1", (uint)((IPEndPoint)silent.LocalEndpoint).Port, false);
				RunningClient.XDoTool("windowfocus", "--sync", "%1", "keydown", "Return", "sleep", "0.3", "keyup", "Return", "sleep", "0.3",
					"keydown", "Return", "sleep", "0.3", "keyup", "Return", "sleep", "0.5");
				// Once the first connection arrives and is accepted, a second pending connection
				// would mean the second Enter sent another request.
				RunningClient.WaitFor(() => silent.Pending(), 10);
				using (silent.AcceptTcpClient())
					Assert.False(silent.Pending());
				silent.Stop();
				// Stopping the listener ends the pending request, and the screen's third widget
				// must be enabled again before the next step.
				RunningClient.WaitFor(() => Widgets(screen)[2].isEnabled, 20);
				// Restores the real manager so the password attempts below reach it.
				Global.setManagerParameters("127.0.0.1", (uint)manager.Port, false);

				user.SetText("alice");
				password.SetText("wrong");
				client.Click(400, 410);
				RunningClient.WaitFor(() => Message(screen) == "Wrong password for user \"alice\"", 20);
				// A refused password is cleared from its field, so the retry starts empty.
				Assert.Equal("", password.GetText());

				password.SetText("alice-pw");
				client.Click(516, 516); // full screen: on (no config) -> off
				client.Click(400, 410);
				client.WaitFor(Game.ScreenState.desktopSelection);
				Assert.False(Field<bool>(client.Screen<ViewerScreen>("viewerScreen"), "isFullScreen"));
			}
			// The config is read after the client has been disposed, when the program has written
			// it out.
			Assert.Contains("fullScreen=\"n\"", File.ReadAllText(Client.ConfigFile));
		}

		[Fact]
		public void ABootingDesktopCountsDownThenConnectsWithItsNameAsTitle()
		{
			using (var manager = new StandIn("manager/manager.py", "--port", "0"))
			using (var client = Start(true, ManagerArgs(manager, "-U", "alice", "-W", "alice-pw")))
			{
				client.WaitFor(Game.ScreenState.desktopSelection);
				var screen = client.Screen<DesktopSelectionScreen>("desktopSelectionScreen");
				ChooseDesktop(client, "Build Server (boots)", false);
				client.Click(670, 520);
				// The booting message holds a changing count at {0}, so only the text before the
				// placeholder is matched.
				string booting = Strings.msg_desktop_is_booting.Substring(0, Strings.msg_desktop_is_booting.IndexOf("{0}"));
				RunningClient.WaitFor(() => Message(screen)?.StartsWith(booting) == true, 10);
				// Booting takes a while, so up to 40 s are allowed before the viewer screen shows.
				client.WaitFor(Game.ScreenState.main, 40);
				client.WaitForGlue("connect host=127.0.0.1 port=5903");
				// The window title is built from the chosen desktop's name.
				Assert.Equal("rensaRiaClient - Build Server (boots)", client.Game.Window.Title);
			}
		}

		[Fact]
		public void AutoLoginToTheOnlyDesktopConnectsByItselfWithTheCommandLineRestrictions()
		{
			using (var manager = new StandIn("manager/manager.py", "--port", "0"))
			using (var client = Start(true, ManagerArgs(manager, "-U", "bob", "-W", "bob-pw", "-R")))
			{
				client.WaitFor(Game.ScreenState.main);
				client.WaitForGlue("connect host=127.0.0.1 port=5910");
				Assert.False(Global.secParams.enable_printing); // -R
				Assert.Equal(30u, Global.secParams.inactivity_timeout); // the desktop's
			}
		}

		[Fact]
		public void DesktopSelectionShowsItsErrorsAndPassesTheDesktopRestrictions()
		{
			using (var manager = new StandIn("manager/manager.py", "--port", "0"))
			{
				using (var client = Start(true, ManagerArgs(manager, "-U", "carol", "-W", "carol-pw")))
				{
					client.WaitFor(Game.ScreenState.desktopSelection);
					var screen = client.Screen<DesktopSelectionScreen>("desktopSelectionScreen");
					RunningClient.WaitFor(() => Message(screen)?.Contains("\"carol\"") == true, 10);
					// Pressing Down on the list in this error state must not throw.
					List(client).OnKeyDown(Keys.Down);
				}
				using (var client = Start(true, ManagerArgs(manager, "-U", "alice", "-W", "alice-pw", "-v", "3")))
				{
					client.WaitFor(Game.ScreenState.desktopSelection);
					var screen = client.Screen<DesktopSelectionScreen>("desktopSelectionScreen");
					// The manager answers in its own order (kiosk-2 before kiosk-1 in the
					// FlexManager test), while the client lists the desktops sorted by name.
					Assert.Equal(new[] { "Accounting (no printing)", "Build Server (boots)", "Legacy RDP Desktop", "Windows 11 Office", "Zeta Lab" },
						Cells(client).Select(cell => cell.name));
					// A double click chooses the desktop at once; this one's protocol is unknown,
					// so the message names it instead of connecting.
					ChooseDesktop(client, "Legacy RDP Desktop", true);
					RunningClient.WaitFor(() => Message(screen) == Strings.err_unknown_desktop_protocol + " rdp", 10);

					ChooseDesktop(client, "Accounting (no printing)", false);
					client.Click(670, 520);
					client.WaitFor(Game.ScreenState.main);
					// The log is opened with FileShare.ReadWrite because the running client still
					// has it open for writing.
					using (var log = new FileStream(Client.LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
						Assert.DoesNotContain("acct-spice", new StreamReader(log).ReadToEnd());
					var viewer = client.Screen<ViewerScreen>("viewerScreen");
					// The chosen desktop's restrictions turn showFMPInterface off.
					Assert.False(Field<ViewerScreenUILayer>(viewer, "uiLayer").showFMPInterface);

					// The list is not on screen any more: a null list leaves it empty, and keys do nothing.
					client.Game.setDesktopList(null);
					Assert.Empty(Cells(client));
					List(client).OnKeyDown(Keys.Down);
				}
			}
		}

		/// <summary>An HTTPS server with the stand-ins' certificate that answers each request with the next body.</summary>
		static int Serve(params string[] bodies)
		{
			// The certificate is loaded from the same PEM pair that the other servers in stubs
			// use.
			var cert = X509Certificate2.CreateFromPemFile(Path.Combine(StandIn.Stubs, "certs", "server.pem"), Path.Combine(StandIn.Stubs, "certs", "server.key"));
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			// The background task serves one connection per body, in order, and stops the listener
			// once every body has been sent.
			Task.Run(() =>
			{
				foreach (string body in bodies)
					using (TcpClient c = listener.AcceptTcpClient())
					using (var ssl = new SslStream(c.GetStream()))
					{
						ssl.AuthenticateAsServer(cert);
						var reader = new StreamReader(ssl);
						int length = 0;
						// Header lines are read until the blank line; "Content-Length:" is 15
						// characters long, so Substring(15) leaves the number, and int.Parse
						// accepts its leading space.
						for (string line; (line = reader.ReadLine()) != "";)
							if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
								length = int.Parse(line.Substring(15));
						// The request body is read and dropped so the client has finished sending
						// before the reply goes out.
						reader.ReadBlock(new char[length], 0, length);
						// The length is counted in characters, which equals the byte count for the
						// ASCII bodies used here; Connection: close ends each exchange with its
						// socket.
						ssl.Write(System.Text.Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n" + body));
					}
				listener.Stop();
			});
			// The listener is already started, so a connection made before the task calls
			// AcceptTcpClient waits in its queue.
			return ((IPEndPoint)listener.LocalEndpoint).Port;
		}

		[Fact]
		public void FlexManagerTurnsEachAnswerIntoItsResponse()
		{
			var log = log4net.LogManager.GetLogger(typeof(ManagerTests));
			using (var manager = new StandIn("manager/manager.py", "--port", "0"))
			{
				var fm = new FlexManager("127.0.0.1", (uint)manager.Port, false, "", 0, "", "", log);
				Assert.Equal(authenticationType.none, fm.getAuthMode("02:00:00:00:00:0A").auth_mode);
				AuthModeResponse denied = fm.getAuthMode("02:00:00:00:00:0D");
				Assert.Equal(statusType.Error, denied.status);
				Assert.StartsWith(Strings.Error + ": Terminal", denied.message);

				DesktopsResponse list = fm.getDesktops(new DesktopsRequest { hwaddress = "02:00:00:00:00:0A" }, null);
				Assert.Equal("SelectDesktop", list.status);
				// FlexManager keeps the manager's order here; sorting happens only in the client's
				// list.
				Assert.Equal(new[] { "kiosk-2:Kiosk Desktop 2", "kiosk-1:Kiosk Desktop 1" }, list.desktops.Select(d => d.id + ":" + d.name));
				DesktopsResponse single = fm.getDesktops(new DesktopsRequest { hwaddress = "t", username = "bob", password = "bob-pw" }, null);
				Assert.Equal("SelectDesktop", single.status);
				// A user with a single desktop gets it back with an empty id.
				Assert.Equal("", single.desktops.Single().id);
				DesktopsResponse wrong = fm.getDesktops(new DesktopsRequest { hwaddress = "t", username = "bob", password = "x" }, null);
				Assert.Equal(("Error", "Wrong password for user \"bob\""), (wrong.status, wrong.message));

				var zeta = fm.getDesktopData(new DesktopDataRequest { hwaddress = "t", username = "alice", password = "alice-pw", desktop = "lab-zeta" }, null);
				Assert.Equal(("OK", "spice", 5902u, "zeta-spice", 300u), (zeta.status, zeta.presentation_proto, zeta.spice_port, zeta.spice_password, zeta.inactivity_timeout));
				Assert.Null(zeta.use_ws);
				Assert.False(zeta.enable_usb_redir);
				Assert.False(zeta.enable_copy_paste_g2h);
				Assert.True(zeta.enable_printing);
				var office = fm.getDesktopData(new DesktopDataRequest { hwaddress = "t", username = "alice", password = "alice-pw", desktop = "win-office" }, null);
				Assert.False(office.use_ws);
			}

			// The first body answers getAuthMode and the second getDesktops: HTML makes
			// getAuthMode throw a JSON exception, while an empty body makes getDesktops return
			// ErrorStatus instead of throwing.
			var notManager = new FlexManager("127.0.0.1", (uint)Serve("<html>not a manager</html>", ""), false, "", 0, "", "", log);
			Assert.ThrowsAny<Newtonsoft.Json.JsonException>(() => notManager.getAuthMode("t"));
			DesktopsResponse empty = notManager.getDesktops(new DesktopsRequest { hwaddress = "t" }, null);
			Assert.Equal(DesktopsResponse.ErrorStatus, empty.status);
			Assert.Contains("Bad response from manager", empty.message);
		}

		[Fact]
		public void AddRestrictionsKeepsTheStricterOfEachSetting()
		{
			var s = new DesktopSecurityConfiguration { enable_printing = false, inactivity_timeout = 600 };
			// Merge rule, traced: false beats true for each flag, and the smaller timeout wins, so
			// 600 and 300 give 300.
			s.addRestrictions(new DesktopSecurityConfiguration { enable_usb_redir = false, inactivity_timeout = 300 });
			Assert.Equal((false, false, true, 300u), (s.enable_printing, s.enable_usb_redir, s.enable_power_actions, s.inactivity_timeout));
			// Looser settings do not undo tighter ones: true flags and a 900 s timeout leave
			// false, false and 300.
			s.addRestrictions(new DesktopSecurityConfiguration { enable_printing = true, enable_usb_redir = true, inactivity_timeout = 900 });
			Assert.Equal((false, false, 300u), (s.enable_printing, s.enable_usb_redir, s.inactivity_timeout));

			var none = new DesktopSecurityConfiguration();
			// A configuration with no timeout set takes the one added.
			none.addRestrictions(new DesktopSecurityConfiguration { inactivity_timeout = 300 });
			Assert.Equal(300u, none.inactivity_timeout);
			// Adding a configuration with nothing set leaves the 300 s timeout in place.
			none.addRestrictions(new DesktopSecurityConfiguration());
			Assert.Equal(300u, none.inactivity_timeout);
		}
	}
}
