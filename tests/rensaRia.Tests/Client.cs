using System.Reflection;
using monoRensaRiaClient;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace rensaRia.Tests
{
	/// <summary>
	/// Runs the client's own start, Program.Main, in this process with HOME in a folder of the
	/// tests, so its log file and config.xml are theirs to read.
	/// </summary>
	static class Client
	{
		public static readonly string Home = Directory.CreateTempSubdirectory("rensaRia-home-").FullName;
		public static string LogFile => Path.Combine(Home, "Library", "Logs", "rensaRiaClient.log");
		public static string ConfigFile => Path.Combine(Home, ".config", "rensaRia Client " + Global.GetProgramShortVersion(), "config.xml");
		public static readonly string GlueLog = Environment.GetEnvironmentVariable("SPICEGLUE_LOG");

		static Client()
		{
			Environment.SetEnvironmentVariable("HOME", Home);
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Home, ".config")).FullName);
		}

		public static void Run(params string[] args)
		{
			typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { args });
		}

		/// <summary>Runs Main and returns what it wrote to the log file.</summary>
		public static string MainLog(params string[] args)
		{
			long start = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
			Run(args);
			using (var s = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				s.Seek(start, SeekOrigin.Begin);
				return new StreamReader(s).ReadToEnd();
			}
		}
	}
}
