using monoRensaRiaClient;
using Game = monoRensaRiaClient.monoRensaRiaClient;

namespace rensaRia.Tests
{
	public class ViewerTests
	{
		[Fact]
		public void DirectModeShowsTheGuestAndSendsItTheMouse()
		{
			using (var client = new RunningClient("-h", "127.0.0.1", "-p", "5900", "-w", "secret"))
			{
				client.WaitFor(Game.ScreenState.main);
				client.Click(300, 200);
				client.WaitForGlue("button 1 up at 300,200");
			}
		}
	}
}
