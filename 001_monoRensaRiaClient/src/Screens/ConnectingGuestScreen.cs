/*
 * Shows a waiting screen while a background thread opens the remote desktop session through
 * SpiceGlue.Connect and then runs SpiceGlue.MainLoop until the session ends. The thread shares one
 * flag with the game loop, Global.connectionEnded, which it sets when it exits. Update polls
 * SpiceGlue for a live connection and that flag. It then either moves to the main screen or shows
 * an error and re-enables Retry. setConnectionParameters has to run before enterScreen, because
 * the thread reads connParams as soon as it starts.
 */
using System;
using System.Threading;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;


using monoRensaRiaClient;
using monoRensaRiaClient.gui;


namespace monoRensaRiaClient.Screens
{
	class ConnectingGuestScreen : FormScreen
	{
		/// <summary>
		/// Read only by the connection thread. If it is still null, the first field access throws
		/// inside the thread's try, and the attempt ends as a closed connection.
		/// </summary>
		SpiceConnectionParameters connParams;
		
		/// <summary>
		/// Six frames that Draw cycles through; the modulo 6 there keeps the index in 0..5.
		/// </summary>
		Texture2D[] loadingImgs = new Texture2D[6];
		/// <summary>
		/// Starting value only; LoadContent replaces it.
		/// </summary>
		Vector2 loadingPos = new Vector2(2,2);
		
		/// <summary>
		/// Holds the most recent connection thread; each ConnectGuest replaces it without waiting
		/// for the previous one.
		/// </summary>
		Thread spiceConnectionThread;
		
		/// <summary>
		/// True while an attempt is running. It also gates the error branch in Update, so the
		/// closed-connection message is set once per attempt: setNotConnectingInterface clears it,
		/// and only the next ConnectGuest sets it again.
		/// </summary>
		bool drawAnimation;
		
		public ConnectingGuestScreen(monoRensaRiaClient pGame, BaseDesignType b) : base(pGame, b) {
		
		    
		    // Retry must stay at widget index 0, because LoadContent and both interface helpers
		    // look it up by that index.
		    Button retryButton = new Button(widgetsLayer);
		    retryButton.rectangle = new Rectangle(365, 368, 70,70);
		    retryButton.ClickHandler = ((Button button) => ConnectGuest());
		    
		    
		    Widget[] widgets = {retryButton};
		    widgetsLayer.setWidgets(widgets);
		    
		    
		}
		
		
		
		public override void LoadContent(ContentManager Content) {
			base.LoadContent(Content);
			
			
			((Button)widgetsLayer.getWidgets()[0]).Texture = Content.Load<Texture2D>("images/button-retry");
			
			
			loadingImgs[0] = Content.Load<Texture2D>("images/loading-01");
			loadingImgs[1] = Content.Load<Texture2D>("images/loading-02");
			loadingImgs[2] = Content.Load<Texture2D>("images/loading-03");
			loadingImgs[3] = Content.Load<Texture2D>("images/loading-04");
			loadingImgs[4] = Content.Load<Texture2D>("images/loading-05");
			loadingImgs[5] = Content.Load<Texture2D>("images/loading-06");
			loadingPos = new Vector2(354, 328);
			
			
		}
		
		public void setConnectionParameters(SpiceConnectionParameters p) {
			connParams = p;
		}
		
		public override void Update(GameTime gameTime) {
			
			// A nonzero result means connected. It is checked before the ended flag, so a live
			// session wins over an error.
			if (SpiceGlue.SpiceGlibGlue_isConnected() != 0)
			{
			    Program.log.DebugFormat("Spice is CONNECTED()");
			    // si estamos conectados, saltar a la pantalla de conexión exitosa:
			    game.goToScreenState(monoRensaRiaClient.ScreenState.main);
			}
			else if (Global.connectionEnded && drawAnimation)
			{
			    // The connection thread returned without a session: Retry may start another.
			    setErrorMessage(Resources.Strings.err_Connection_closed);
			    // Turns off the animation and enables Retry, which starts a fresh ConnectGuest.
			    setNotConnectingInterface();
			}
			base.Update(gameTime);
		}
		
		
		public override void Draw(SpriteBatch pSpriteBatch, GameTime gameTime) {
			
			DrawBackground(pSpriteBatch, gameTime);
			base.Draw(pSpriteBatch, gameTime);

			// Loading animation	
			if (enterScreenTime != null && drawAnimation) {
				TimeSpan timeInScreen = (TimeSpan)enterScreenTime;
				// Milliseconds is only the 0..999 part of each time, and the added 1000 keeps the
				// difference from going negative. Example: entered at 300 ms, now at 700 ms, so
				// (1000+700-300)/200 = 7, and 7 % 6 = 1, giving frame 1.
				int animationFrame = ((1000+gameTime.TotalGameTime.Milliseconds - timeInScreen.Milliseconds)/200) % 6;
				pSpriteBatch.Draw(loadingImgs[animationFrame], loadingPos, Color.White);
			}
		}
		
		
		public override void enterScreen() {
			base.enterScreen();
			
			game.graphics.PreferredBackBufferWidth  = WIDTH;
			game.graphics.PreferredBackBufferHeight = HEIGHT;
			game.graphics.ApplyChanges();
			
			game.Window.AllowUserResizing = false;
			game.IsMouseVisible = true;
			
			game.graphics.IsFullScreen = false;
			
			game.graphics.ApplyChanges();
			setStatusMessage(Resources.Strings.msg_connecting_desktop);
			// The first attempt starts as soon as the screen is shown, with no click needed.
			ConnectGuest();
			
		}
		
		private void ConnectGuest() {
		    
		    ThreadStart threadStart = delegate
		    {

				Program.log.DebugFormat("ConnectingGuestScreen.ConnectGuest() starting mainloop");
        		try
        		{
					// Blocks this worker thread, not the game loop, while the session is opened
					// and then run.
					SpiceGlue.Connect(connParams.host, connParams.port, connParams.tp,connParams.ws,
					 	connParams.pw, connParams.cf, connParams.cs, connParams.sound);
					SpiceGlue.MainLoop();
        		}
        		catch (Exception e)
        		{
					Program.log.ErrorFormat("An exception ocurred inside spice connection thread: {0}", e);
        		}
        		finally
        		{
					Program.log.DebugFormat("ConnectingGuestScreen.ConnectGuest() SpiceGlib mainloop ended. "+
				        "-> Connection thread will finish now");
        		}

				// before exiting the thread, tell the System.Update method that SPICE connection has ended and make it manage it
				Global.connectionEnded = true;
		    };
		
		    // Disables Retry first, so a click during the attempt cannot start a second thread.
		    setConnectingInterface();
		    // Reset before starting, so a true value left by an earlier attempt does not trigger
		    // the error branch in Update at once.
		    Global.connectionEnded = false;
		    
		    spiceConnectionThread = new Thread(threadStart);
		    // A background thread does not keep the process alive when the game exits, even while
		    // MainLoop is still running.
		    spiceConnectionThread.IsBackground = true;
		    spiceConnectionThread.Name = "spiceConnectionThread";
		    spiceConnectionThread.Start();
		}
		
		public override void leaveScreen() {
			base.leaveScreen();
		}
		
		
		
		
		protected void setNotConnectingInterface() {
			drawAnimation = false;
		    ((Button)widgetsLayer.getWidgets()[0]).isEnabled = true;
		}
		
		protected void setConnectingInterface() {
			drawAnimation = true;
		    ((Button)widgetsLayer.getWidgets()[0]).isEnabled = false;
		}
		

	}
}
