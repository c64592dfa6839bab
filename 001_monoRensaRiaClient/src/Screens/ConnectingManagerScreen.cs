/*
 * Asks the manager service, on worker threads, how this terminal must authenticate. When no
 * authentication is needed, it also fetches the desktop list. Each worker stores its reply in
 * AuthModeResponse or DesktopsResp, and on any exception it stores a synthesized error reply
 * instead. Update polls both fields on the game thread, acts on each reply and sets the field back
 * to null. Active-directory mode leads to the user authentication screen. Mode none chains into
 * RequestDesktopListNoAuth and, on success, hands the list to the game before opening the desktop
 * selection screen.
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
	class ConnectingManagerScreen : FormScreen
	{
		
		/// <summary>
		/// A non-null value is a reply waiting for Update. The worker thread writes it, and Update
		/// reads it and clears it.
		/// </summary>
		AuthModeResponse              AuthModeResponse;
		/// <summary>
		/// Same handoff as AuthModeResponse, but for the unauthenticated desktop list request.
		/// </summary>
		DesktopsResponse              DesktopsResp;

		/// <summary>
		/// Shared by both request kinds and overwritten by each new request.
		/// </summary>
		Thread      flexManagerConnectionThread;
		
		Texture2D[] loadingImgs = new Texture2D[6];
		Vector2 loadingPos = new Vector2(2,2);
		

		/// <summary>
		/// True while a request is pending; Draw shows the loading frames only then.
		/// </summary>
		bool drawAnimation;
		
		public ConnectingManagerScreen(monoRensaRiaClient pGame, BaseDesignType b) : base(pGame, b) {
		    // Refresh is widget index 0 and config is index 1; LoadContent and the interface
		    // helpers rely on this order.
		    Button refreshButton = new Button(widgetsLayer);
		    refreshButton.rectangle = new Rectangle(365, 368, 70, 70);
		    refreshButton.ClickHandler = ((Button button) => RequestAuthMode());
		    
 		    Button configButton = new Button(widgetsLayer);
 		    configButton.rectangle = configButtonRectangle;
 		    configButton.ClickHandler = ((Button button) => game.goToScreenState(monoRensaRiaClient.ScreenState.configuration));
 		    
		    Widget[] widgets = { refreshButton, configButton};
		    widgetsLayer.setWidgets(widgets);

		}
		
		
		
		public override void LoadContent(ContentManager Content) {
			base.LoadContent(Content);
			
			loadingImgs[0] = Content.Load<Texture2D>("images/loading-01");
			loadingImgs[1] = Content.Load<Texture2D>("images/loading-02");
			loadingImgs[2] = Content.Load<Texture2D>("images/loading-03");
			loadingImgs[3] = Content.Load<Texture2D>("images/loading-04");
			loadingImgs[4] = Content.Load<Texture2D>("images/loading-05");
			loadingImgs[5] = Content.Load<Texture2D>("images/loading-06");
			loadingPos = new Vector2(354, 328);
			
			((Button)widgetsLayer.getWidgets()[0]).Texture = Content.Load<Texture2D>("images/button-retry");

			// Index 1 is the config button set up in the constructor.
			Button temp                           = (Button)widgetsLayer.getWidgets()[1];
 		    temp.Texture     = Content.Load<Texture2D>("images/button-config");
 		    temp.TextureFocused     = Content.Load<Texture2D>("images/button-config-focus");
			
		}
		
		
		public override void Update(GameTime gameTime) {

			// Handled on the game thread, so screen changes and widget state are not touched from
			// the worker.
			if (AuthModeResponse != null) {
				
				// Re-enables both buttons whatever the outcome; the mode none branch disables them
				// again through RequestDesktopListNoAuth.
				setNotConnectingInterface();
				
				if (AuthModeResponse.status == statusType.OK) {
					
					if(AuthModeResponse.auth_mode == authenticationType.active_directory) {
						// Stored on the game so later screens know whether user credentials are in
						// use.
						game.AuthMode = authenticationType.active_directory;
						game.goToScreenState(monoRensaRiaClient.ScreenState.userAuthentication);
					} else if(AuthModeResponse.auth_mode == authenticationType.none) {
						game.AuthMode = authenticationType.none;
						setStatusMessage(Resources.Strings.msg_Requesting_desktop_list);
						RequestDesktopListNoAuth();
					} else {
						Program.log.ErrorFormat("Unknown authentication type.");
						// Thrown from Update, so it leaves the game loop instead of showing a
						// message on this screen.
						throw new Exception("Unknown authentication type received from FlexManager.");
					}
					
				} else { //error
					setErrorMessage(AuthModeResponse.message);
				}
				// Cleared so the same reply is not handled again on the next frame.
				AuthModeResponse = null;
			}
			
			if (DesktopsResp != null) {
				
				setNotConnectingInterface();
				
				// Success is recognized only by the literal status "SelectDesktop". Any other
				// status, including the one set by the worker's catch block, shows the message
				// instead.
				if ("SelectDesktop".Equals(DesktopsResp.status)) {
					
					// Clears any message left over from an earlier failed attempt.
					setErrorMessage(null);
					game.setDesktopList(DesktopsResp.desktops);
					game.goToScreenState(monoRensaRiaClient.ScreenState.desktopSelection);

				} else { //error
					setErrorMessage(DesktopsResp.message);
				}
				
				DesktopsResp = null;
			}
			
			base.Update(gameTime);
		}
		
		
		public override void Draw(SpriteBatch pSpriteBatch, GameTime gameTime) {
			
			DrawBackground(pSpriteBatch, gameTime);
			base.Draw(pSpriteBatch, gameTime);

			
			// Loading animation	
			if (enterScreenTime != null && drawAnimation) {
				TimeSpan timeInScreen = (TimeSpan)enterScreenTime;
				// Uses the same frame formula as the guest connecting screen: a 200 ms step per
				// frame, wrapping after six.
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

			// Empties the status line left by a previous visit.
			setStatusMessage("");
			
			// The request starts as soon as the screen is shown; Refresh repeats it.
			RequestAuthMode();
		}
		
		private void RequestAuthMode() {
				ThreadStart threadStart = delegate
				{
					try
					{
						// A new client is built for each request from the current Global settings,
						// so changes made on the configuration screen apply to the next request.
						FlexManager flexManager = new FlexManager(Global.GetManagerName(), Global.GetManagerPort(), Global.GetUseWebProxy(),
							Global.GetProxyName(), Global.GetProxyPort(), Global.GetProxyUser(), Global.GetProxyPass(), Program.log);
						string hwaddress = Global.GetPhysicalID();
						Program.log.InfoFormat("Connecting to manager: {0}:{1}, through_web_proxy: {2}", Global.GetManagerName(), Global.GetManagerPort(),Global.GetUseWebProxy());
						if(Global.GetUseWebProxy()){
							Program.log.InfoFormat("Web proxy: {0}:{1}, user: {2}", Global.GetProxyName(), Global.GetProxyPort(), Global.GetProxyUser());
						}
						// A blocking call, which is why it runs on the worker thread.
						AuthModeResponse response = flexManager.getAuthMode(hwaddress);
						AuthModeResponse = response;
		
					}catch(Exception e) {
						Program.log.WarnFormat("ConnectingManagerScreen.RequestAuthMode Error: {0}", e.Message);
						Program.log.WarnFormat("Exception dump:\n{0}", e);
						// The failure is turned into an Error reply, so Update still re-enables
						// the buttons and shows the text.
						AuthModeResponse response = new AuthModeResponse();
						response.status  = statusType.Error;
						response.message = Resources.Strings.err_requesting_manager + ": "+ e.Message;
						AuthModeResponse = response;
					}
				};
						
				setConnectingInterface();
				
				flexManagerConnectionThread = new Thread(threadStart);
				flexManagerConnectionThread.IsBackground = true;
				flexManagerConnectionThread.Name = "flexManagerConnectionAuthModeThread";
				flexManagerConnectionThread.Start();	
		}

		private void RequestDesktopListNoAuth() {
				ThreadStart threadStart = delegate
				{
					try
					{
						FlexManager flexManager = new FlexManager(Global.GetManagerName(), Global.GetManagerPort(), Global.GetUseWebProxy(),
							Global.GetProxyName(), Global.GetProxyPort(), Global.GetProxyUser(), Global.GetProxyPass(), Program.log);
						DesktopsRequest rq = new DesktopsRequest();
						rq.hwaddress = Global.GetPhysicalID();
						
						// Blocks the worker thread until the manager answers or an exception is
						// thrown.
						DesktopsResponse response = flexManager.getDesktops(rq, this);
						DesktopsResp = response;
		
					}catch(Exception e) {
						Program.log.WarnFormat("ConnectingManagerScreen.RequestDesktopListNoAuth Error: {0}", e.Message);
						Program.log.WarnFormat("Exception dump:\n{0}", e);					
						DesktopsResponse response = new DesktopsResponse();
						// This status is not "SelectDesktop", so Update takes the error branch.
						response.status  = Resources.Strings.Error;
						response.message = Resources.Strings.err_requesting_desktop_list_unauth + " " + e.Message;
						DesktopsResp = response;
					}
				};
						
				// Replaces the "requesting desktop list" text set in Update with the connecting
				// message while the request runs.
				setStatusMessage(Resources.Strings.msg_connecting_server);
				setConnectingInterface();

				flexManagerConnectionThread = new Thread(threadStart);
				flexManagerConnectionThread.IsBackground = true;
				flexManagerConnectionThread.Name = "flexManagerConnectionDesktopListThread";
				flexManagerConnectionThread.Start();	
		}

		public override void leaveScreen() {
			base.leaveScreen();
		}
		
		

		
		/// <summary>
		/// Runs only on the game thread, from Update, once a reply has arrived.
		/// </summary>
		protected void setNotConnectingInterface() {
			drawAnimation = false;
		    ((Button)widgetsLayer.getWidgets()[0]).isEnabled = true;
		    ((Button)widgetsLayer.getWidgets()[1]).isEnabled = true;
		}
		
		/// <summary>
		/// Disables both refresh and config, so a pending request cannot be doubled or left behind.
		/// </summary>
		protected void setConnectingInterface() {
			drawAnimation = true;
		    ((Button)widgetsLayer.getWidgets()[0]).isEnabled = false;
			((Button)widgetsLayer.getWidgets()[1]).isEnabled = false;
		}
		
	

	}
}
