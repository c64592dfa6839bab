/*
 * Each test runs the client's Program.Main through Client.MainLog and checks only the log text
 * that run appended, so one run's messages never satisfy the next assertion.
 */
namespace rensaRia.Tests
{
	public class CommandLineTests
	{
		[Fact]
		public void HelpGoesToTheLogFileAndTheProgramEnds()
		{
			string log = Client.MainLog("-?");
			Assert.Contains("Usage", log);
			Assert.Contains("--flexManagerPort=", log);
			Assert.Contains("--maxIdleSeconds=", log);
			// The help text is written, but the program ends before it logs that it is starting.
			Assert.DoesNotContain("rensaRia Client starting", log);
		}

		[Fact]
		public void BadValuesAndIncompatibleSetsAreReportedAndEndTheProgram()
		{
			Assert.Contains("abc", Client.MainLog("-P", "abc"));
			Assert.Contains("xyz", Client.MainLog("-I", "xyz"));
			string incompatible = Client.MainLog("-U", "u", "-h", "host");
			Assert.Contains("cannot be used together", incompatible);
			string unknown = Client.MainLog("--bogus");
			Assert.Contains("--bogus", unknown);
			Assert.Contains("will exit", unknown);
			// With -i the unknown --bogus is only skipped, yet the bad -P value after it still
			// ends the run, so both messages must appear.
			string ignored = Client.MainLog("-i", "--bogus", "-P", "abc");
			Assert.Contains("ignore-unknown-param used, so ignoring", ignored);
			Assert.Contains("will exit", ignored);
		}
	}
}
