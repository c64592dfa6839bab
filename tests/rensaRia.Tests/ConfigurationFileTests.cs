/*
 * Writes the client's settings through Global's setters and SaveConfigToFile, then reads
 * config.xml back and checks that every value returns, shared printers in their order included.
 */
using monoRensaRiaClient;

namespace rensaRia.Tests
{
	public class ConfigurationFileTests
	{
		[Fact]
		public void SavedConfigurationIsReadBackWithItsSharedPrinters()
		{
			// Touching Client runs its static constructor, which points HOME and XDG_CONFIG_HOME
			// at the tests' folder, so the file written and read below is the tests' own.
			Client.MainLog("-?");
			Global.ReadConfigFromFile();
			Global.SetManagerName("manager.example");
			Global.SetManagerPort(8443);
			Global.SetIsWebSocket(true);
			Global.SetUseWebProxy(true);
			Global.SetProxyName("proxy.example");
			Global.SetProxyPort(3128);
			Global.SetProxyUser("pu");
			Global.SetProxyPass("pp");
			Global.SetIsFullScreen(false);
			Global.sharedPrintersInConfigFile.Add("Office Laser");
			Global.sharedPrintersInConfigFile.Add("Lab Inkjet");
			Global.SaveConfigToFile();

			// Changing the name and emptying the printer list before the read shows that the
			// values checked below come from the file and not from what the setters left in
			// memory.
			Global.SetManagerName("other");
			Global.sharedPrintersInConfigFile.Clear();
			Global.ReadConfigFromFile();

			Assert.Equal("manager.example", Global.GetManagerName());
			Assert.Equal(8443u, Global.GetManagerPort());
			Assert.True(Global.GetIsWebSocket());
			Assert.True(Global.GetUseWebProxy());
			Assert.Equal("proxy.example", Global.GetProxyName());
			Assert.Equal(3128u, Global.GetProxyPort());
			Assert.Equal("pu", Global.GetProxyUser());
			Assert.Equal("pp", Global.GetProxyPass());
			Assert.False(Global.GetIsFullScreen());
			Assert.Equal(new[] { "Office Laser", "Lab Inkjet" }, Global.sharedPrintersInConfigFile);
			Assert.True(Global.CheckConfig());
		}
	}
}
