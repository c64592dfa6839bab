using System.Diagnostics;

namespace rensaRia.Tests
{
	/// <summary>
	/// One of the stand-in servers in stubs/ (manager, portal), run for a test and stopped after it.
	/// Its stderr, the requests it logged, is kept in Log.
	/// </summary>
	sealed class StandIn : IDisposable
	{
		public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
		readonly Process process;
		readonly System.Text.StringBuilder log = new System.Text.StringBuilder();
		public readonly int Port;

		public StandIn(string script, params string[] args)
		{
			var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true, RedirectStandardError = true };
			start.ArgumentList.Add(Path.Combine(Stubs, script));
			foreach (string a in args)
				start.ArgumentList.Add(a);
			process = Process.Start(start);
			process.ErrorDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
			process.BeginErrorReadLine();
			string line = process.StandardOutput.ReadLine() ?? throw new InvalidOperationException(script + " did not start: " + Log);
			Port = int.Parse(line.Substring("listening on ".Length));
		}

		public string Log { get { lock (log) return log.ToString(); } }

		public void Dispose()
		{
			process.Kill();
			process.WaitForExit();
		}
	}
}
