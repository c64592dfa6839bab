/*
 * Drives a running client's configuration screen. With no manager set, the screen asks for one and
 * saves what is entered to config.xml, and the next start uses it. Each bad field is reported and
 * the first one gets the focus. Discarding saves nothing. A manager given on the command line is
 * shown, but its save stays disabled.
 */
using monoRensaRiaClient;
using monoRensaRiaClient.gui;
using monoRensaRiaClient.Screens;
using Strings = monoRensaRiaClient.Resources.Strings;
using Game = monoRensaRiaClient.monoRensaRiaClient;
using static rensaRia.Tests.ManagerTests;
using static rensaRia.Tests.RunningClient;

namespace rensaRia.Tests
{
	/// <summary>The start and the configuration screen (widget ids as ConfigurationScreen numbers them).</summary>
	public class ConfigurationScreenTests
	{
		[Fact]
		public void WithNoManagerConfiguredTheScreenSavesOneAndTheNextStartUsesIt()
		{
			using (var manager = new StandIn("manager/manager.py", "--port", "0"))
			{
				using (var client = Start(true))
				{
					client.WaitFor(Game.ScreenState.configuration);
					var screen = client.Screen<ConfigurationScreen>("configurationScreen");
					Assert.Equal(Strings.err_enter_valid_config, Message(screen));
					((TextEdit)Widgets(screen)[1]).SetText("localhost");
					((TextEdit)Widgets(screen)[3]).SetText(manager.Port.ToString());
					client.Click(223, 276); // WebSockets
					client.Click(540, 520); // save
					client.WaitFor(Game.ScreenState.userAuthentication);
				}
				string saved = File.ReadAllText(Client.ConfigFile);
				// The saved Server line must carry the typed host and port, and isWebSocket="y"
				// because the WebSockets box was clicked before save.
				Assert.Contains("<Server name=\"localhost\" port=\"" + manager.Port + "\" isWebSocket=\"y\" />", saved);
				// The second start must skip the configuration screen and go to user
				// authentication, with WebSockets read back from the saved file.
				using (var client = Start(false))
				{
					client.WaitFor(Game.ScreenState.userAuthentication);
					Assert.True(Global.GetIsWebSocket());
				}
			}
		}

		[Fact]
		public void TheScreenChecksItsFieldsDiscardsAndCannotSaveACommandLineManager()
		{
			using (var client = Start(true, "-c"))
			{
				client.WaitFor(Game.ScreenState.configuration);
				var screen = client.Screen<ConfigurationScreen>("configurationScreen");
				Widget[] w = Widgets(screen);
				var save = (Button)w[15];
				((TextEdit)w[1]).SetText(" ");
				((TextEdit)w[3]).SetText("x");
				save.ClickHandler(save);
				// The two errors come in field order, joined with nothing between them; the blank
				// name is reported as empty, the port as typed.
				Assert.Equal(string.Format(Strings.err_Server_name, "") + string.Format(Strings.err_Port_value, "x"), Message(screen));
				Assert.Same(w[1], Field<WidgetsLayer>(screen, "widgetsLayer").FocusedWidget);

				((TextEdit)w[1]).SetText("localhost");
				((TextEdit)w[3]).SetText("8443");
				((Button)w[5]).ClickHandler((Button)w[5]); // web proxy on
				// Turning the web proxy on enables its fields, which save then checks the same
				// way, so an empty name and port -1 are both refused.
				Assert.True(w[7].isEnabled);
				((TextEdit)w[7]).SetText("");
				((TextEdit)w[9]).SetText("-1");
				save.ClickHandler(save);
				Assert.Equal(string.Format(Strings.err_Proxy_name, "") + string.Format(Strings.err_Proxy_port, "-1"), Message(screen));
				// Neither refused save has written the file.
				Assert.False(File.Exists(Client.ConfigFile));

				client.Click(250, 520); // discard
				client.WaitFor(Game.ScreenState.connectingManager);
				Assert.Equal("", Global.GetManagerName());
			}

			// A listener is opened on port 0 and stopped at once only to learn a loopback port
			// where nothing listens, so the manager request is sure to fail.
			var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
			free.Start();
			string port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port.ToString();
			free.Stop();
			using (var client = Start(true, "-H", "localhost", "-P", port))
			{
				var connecting = client.Screen<ConnectingManagerScreen>("connectingManagerScreen");
				// The request error must be on the connecting screen before its config button is
				// clicked.
				RunningClient.WaitFor(() => Message(connecting)?.StartsWith(Strings.err_requesting_manager) == true, 30);
				client.Click(775, 24); // config button
				client.WaitFor(Game.ScreenState.configuration);
				var screen = client.Screen<ConfigurationScreen>("configurationScreen");
				Assert.Equal(Strings.msg_config_save_disabled, Message(screen));
				Assert.Equal(port, ((TextEdit)Widgets(screen)[3]).GetText());
				// The command-line manager is shown, but save is disabled; a click on its place
				// leaves the state unchanged and writes no file.
				Assert.False(Widgets(screen)[15].isEnabled);
				client.Click(540, 520);
				Assert.Equal(Game.ScreenState.configuration, client.State);
				Assert.False(File.Exists(Client.ConfigFile));
			}
		}
	}
}
