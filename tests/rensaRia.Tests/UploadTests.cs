using System.Diagnostics;
using System.Reflection;
using monoRensaRiaClient;
using monoRensaRiaClient.Screens;
using Game = monoRensaRiaClient.monoRensaRiaClient;

namespace rensaRia.Tests
{
	using static RunningClient;

	/// <summary>The upload plug-in with the portal stand-in on port 443 (portal.example, see stubs/env.sh).</summary>
	public class UploadTests : IDisposable
	{
		const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
		readonly string folder = Directory.CreateTempSubdirectory("rensaRia-upload-").FullName;
		readonly string uploads;

		public UploadTests()
		{
			// The file the open panel chooses, and the portal's folder.
			string chosen = Path.Combine(folder, "report.txt");
			File.WriteAllText(chosen, "quarterly report");
			Environment.SetEnvironmentVariable("NSOPENPANEL_CHOOSE", chosen);
			uploads = Directory.CreateDirectory(Path.Combine(folder, "uploads")).FullName;
		}

		public void Dispose()
		{
			Environment.SetEnvironmentVariable("NSOPENPANEL_CHOOSE", null);
			Directory.Delete(folder, true);
		}

		/// <summary>
		/// The viewer's menu opened with its key, Shift+F9, held until a frame has seen it (frames
		/// can be slow on a busy machine), once its widgets are in place.
		/// </summary>
		static object OpenMenu(RunningClient client)
		{
			RunningClient.XDoTool("windowfocus", "--sync", "%1", "keydown", "shift", "keydown", "F9");
			client.WaitFor(Game.ScreenState.menuOnMain);
			RunningClient.XDoTool("keyup", "F9", "keyup", "shift");
			object menu = Field<object>(client.Screen<ViewerScreen>("viewerScreen"), "uiLayer");
			var widgets = Field<monoRensaRiaClient.gui.WidgetsLayer>(menu, "widgetsLayer");
			var exit = Field<monoRensaRiaClient.gui.Button[]>(menu, "menuEntries")[0];
			RunningClient.WaitFor(() => widgets.getWidgets().Contains(exit), 10);
			return menu;
		}

		/// <summary>What the stand-in's NSAlert shows (it writes "ALERT: title: text" to Trace).</summary>
		sealed class Alerts : TraceListener
		{
			public readonly List<string> Shown = new List<string>();
			public Alerts() { Trace.Listeners.Add(this); }
			public override void Write(string message) { }
			public override void WriteLine(string message) { if (message.StartsWith("ALERT: ")) lock (Shown) Shown.Add(message); }
			protected override void Dispose(bool disposing) { Trace.Listeners.Remove(this); base.Dispose(disposing); }
		}

		[Fact]
		public void UploadButtonSendsTheChosenFileAndTheSessionEndSignsOut()
		{
			using (var portal = new StandIn("portal/portal.py", "--port", "443", "--uploads", uploads))
			using (var manager = new StandIn("manager/manager.py", "--port", "0"))
			using (var client = new RunningClient("-H", "127.0.0.1", "-P", manager.Port.ToString(), "-U", "bob", "-W", "bob-pw"))
			{
				client.WaitFor(Game.ScreenState.main);
				RunningClient.WaitFor(() => PluggableFileUpload.isUploadFileServiceConnected, 10);
				// Manager mode is full screen; with no window manager to place the window, it is placed here.
				var size = client.Game.GraphicsDevice.PresentationParameters.Bounds;
				RunningClient.XDoTool("windowmove", "--sync", "%1", "0", "0", "windowsize", "--sync", "%1", size.Width.ToString(), size.Height.ToString());
				var button = Field<monoRensaRiaClient.gui.Button>(OpenMenu(client), "uploadFileButton");
				RunningClient.XDoTool("mousemove", "--window", "%1", button.rectangle.Center.X.ToString(), button.rectangle.Center.Y.ToString(), "mousedown", "1");
				RunningClient.WaitFor(() => button.state == monoRensaRiaClient.gui.Button.State.DOWN, 10);
				RunningClient.XDoTool("mouseup", "1");
				string stored = Path.Combine(uploads, "report.txt");
				RunningClient.WaitFor(() => File.Exists(stored), 10);
				Assert.Equal("quarterly report", File.ReadAllText(stored));
				SpiceGlue.SpiceGlibGlue_Disconnect();
				client.WaitFor(Game.ScreenState.exiting);
				RunningClient.WaitFor(() => portal.Log.Contains("logout: session of bob ended (1 file(s) uploaded)"), 10);
			}
		}

		[Fact]
		public void DirectModeMenuSaysThereIsNoUploadService()
		{
			using (var client = HostTests.Start())
				Assert.Equal(monoRensaRiaClient.Resources.Strings.err_NO_connection_to_file_upload_service, Field<monoRensaRiaClient.gui.Label>(OpenMenu(client), "fileUploadMessage").text);
		}

		[Fact]
		public void SignInDecidesWhatTheUploadServiceDoes()
		{
			Assembly plugIn = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "ValvafenUploadFiles.dll"));
			Type controller = plugIn.GetType("Valvafen.UploadFiles.UploadServiceController");
			FieldInfo first = plugIn.GetType("Valvafen.UploadFiles.UploadService").GetField("first", Any);
			FieldInfo firstError = first.DeclaringType.GetField("firstError", Any);
			IUploadService SignIn(string user, string password) => (IUploadService)Activator.CreateInstance(controller, user, password);
			(bool, bool) Flags() => ((bool)first.GetValue(null), (bool)firstError.GetValue(null));
			int Count(StandIn portal, string text) => portal.Log.Split(text).Length - 1;

			using (var portal = new StandIn("portal/portal.py", "--port", "443", "--uploads", uploads))
			using (var alerts = new Alerts())
			{
				// Signed in (landing on the upload page); the logout resets the flags for the next sign-in.
				IUploadService service = SignIn("bob", "bob-pw");
				Assert.Equal((false, false), Flags());
				service.CloseUploadService();
				Assert.Equal((true, false), Flags());
				Assert.Equal(1, Count(portal, "logout: session of bob ended"));

				// Refused: the error is kept for the upload button, which only alerts; no logout.
				service = SignIn("bob", "wrong");
				Assert.Equal((false, true), Flags());
				Assert.Empty(alerts.Shown);
				service.SelectFileToUpload();
				Assert.Equal(new[] { "ALERT: Upload Files Service: An error has occurred" }, alerts.Shown);
				service.CloseUploadService();
				Assert.Equal(1, Count(portal, "GET /svdportal/upload/logout"));
				Assert.Equal(1, Count(portal, "GET /svdportal/upload/upload"));

				// After sign-in, a page outside the portal's three alerts at once; the error then skips the logout.
				service = SignIn("bob", "bob-pw");
				((dynamic)service).Window.Navigate("https://portal.example/svdportal/elsewhere");
				Assert.Equal(2, alerts.Shown.Count);
				Assert.Equal((false, true), Flags());
				service.CloseUploadService();
				Assert.Equal(1, Count(portal, "GET /svdportal/upload/logout"));
			}
		}
	}
}
