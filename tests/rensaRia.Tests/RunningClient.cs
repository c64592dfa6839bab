using System.Diagnostics;
using System.Reflection;
using monoRensaRiaClient;
using monoRensaRiaClient.Viewer;
using Game = monoRensaRiaClient.monoRensaRiaClient;

namespace rensaRia.Tests
{
	/// <summary>
	/// The client started from Program.Main on a thread of this process, as its own start runs it
	/// (command line, nib, AppDelegate, game loop), under the X display that stubs/env.sh sets.
	/// </summary>
	sealed class RunningClient : IDisposable
	{
		const BindingFlags Any = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
		// MonoGame keeps the thread of its first game as its UI thread: every client runs on it.
		static readonly System.Collections.Concurrent.BlockingCollection<Action> uiQueue = StartUiThread();
		readonly ManualResetEventSlim ended = new ManualResetEventSlim();
		// A game that is finalized destroys its window and GL context on another thread, which X
		// answers with a fatal error while the next client draws: each game is kept.
		static readonly List<Game> kept = new List<Game>();
		readonly long glueLogStart = new FileInfo(Client.GlueLog).Exists ? new FileInfo(Client.GlueLog).Length : 0;

		static System.Collections.Concurrent.BlockingCollection<Action> StartUiThread()
		{
			var queue = new System.Collections.Concurrent.BlockingCollection<Action>();
			new Thread(() => { foreach (Action a in queue.GetConsumingEnumerable()) a(); }) { IsBackground = true }.Start();
			return queue;
		}

		public RunningClient(params string[] args)
		{
			// One process runs several clients in turn: what the last one left in statics goes.
			foreach (FieldInfo f in typeof(Game).GetFields(BindingFlags.Static | BindingFlags.Public))
				f.SetValue(null, null);
			Global.connectionLost = Global.connectionEnded = Global.inactivityClose = Global.programExiting = false;
			InactivityController.maxIdleSeconds = 0;
			PluggableFileUpload.isUploadFileServiceConnected = false;
			typeof(AppDelegate).GetField("game", Any).SetValue(null, null);
			uiQueue.Add(() => { try { Client.Run(args); } finally { ended.Set(); } });
			WaitFor(() => Game != null, 30);
			kept.Add(Game);
		}

		[System.Runtime.InteropServices.DllImport("libSDL2-2.0.so.0")]
		static extern void SDL_HideWindow(IntPtr window);

		public Game Game => (Game)typeof(AppDelegate).GetField("game", Any).GetValue(null);
		public Game.ScreenState State => (Game.ScreenState)typeof(Game).GetField("currentScreen", Any).GetValue(Game);
		public T Screen<T>(string field) => (T)typeof(Game).GetField(field, Any).GetValue(Game);

		/// <summary>A field of the program's own objects, private ones and those of base classes too.</summary>
		public static T Field<T>(object o, string name)
		{
			for (Type t = o.GetType(); ; t = t.BaseType)
				if (t.GetField(name, Any) is FieldInfo f)
					return (T)f.GetValue(o);
		}

		public static void WaitFor(Func<bool> condition, int seconds)
		{
			var clock = Stopwatch.StartNew();
			while (!condition())
			{
				if (clock.Elapsed.TotalSeconds > seconds)
					throw new TimeoutException("condition not met in " + seconds + " s");
				Thread.Sleep(100);
			}
		}

		public void WaitFor(Game.ScreenState state, int seconds = 30) => WaitFor(() => State == state, seconds);

		/// <summary>What the glue stand-in logged since this client started.</summary>
		public string GlueLog
		{
			get
			{
				using (var s = new FileStream(Client.GlueLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					s.Seek(glueLogStart, SeekOrigin.Begin);
					return new StreamReader(s).ReadToEnd();
				}
			}
		}

		public void WaitForGlue(string text, int seconds = 10) => WaitFor(() => GlueLog.Contains(text), seconds);

		public bool Ended(int seconds) => ended.Wait(TimeSpan.FromSeconds(seconds));

		/// <summary>Real input through the X server to this process's window, held long enough for a frame to see it.</summary>
		public static void XDoTool(params string[] args)
		{
			var start = new ProcessStartInfo("xdotool");
			foreach (string a in new[] { "search", "--sync", "--all", "--onlyvisible", "--pid", Environment.ProcessId.ToString(), "--name", "." }.Concat(args))
				start.ArgumentList.Add(a);
			using (Process p = Process.Start(start))
				p.WaitForExit();
		}

		public void Click(int x, int y)
		{
			XDoTool("windowfocus", "--sync", "%1", "mousemove", "--window", "%1", x.ToString(), y.ToString(),
				"mousedown", "1", "sleep", "0.2", "mouseup", "1", "sleep", "0.2");
		}

		public void Dispose()
		{
			Game game = Game;
			if (!ended.IsSet && game != null)
				game.Exit();
			ended.Wait(TimeSpan.FromSeconds(20));
			// The program ends with its game; here its window is only hidden, out of the next one's way.
			var hidden = new ManualResetEventSlim();
			uiQueue.Add(() => { if (game != null) SDL_HideWindow(game.Window.Handle); hidden.Set(); });
			hidden.Wait(TimeSpan.FromSeconds(20));
			// -H's manager stays in Global for the process; what comes next starts without it.
			typeof(Global).GetField("haveManagerParameters", Any).SetValue(null, false);
			if (SpiceGlue.SpiceGlibGlue_isConnected() != 0)
			{
				SpiceGlue.SpiceGlibGlue_Disconnect();
				WaitFor(() => Global.connectionEnded, 10);
			}
		}
	}
}
