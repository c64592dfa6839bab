/*
 * Login screen. The login button, or Enter in either text field, starts a desktop-list request on
 * a background thread, and Update picks up the result on the game thread. On success, Update gives
 * the desktops, credentials and full-screen choice to the game and moves to desktop selection. On
 * failure, it shows the message and clears the password, and in both cases it re-enables the
 * buttons. Widgets are reached by their index in the array given to setWidgets. Credentials from
 * setParameterCredentials are filled in on entry and, when both are set, submitted at once.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Threading;
using monoRensaRiaClient;
using monoRensaRiaClient.gui;
using monoRensaRiaClient.Resources;


namespace monoRensaRiaClient.Screens {
	internal class UserAuthenticationScreen : FormScreen {
		/* Widgets */
		private const int userTxtId = 0;
		/// <summary>
		/// Indices into the widget array built at the end of the constructor; reordering that array
		/// requires changing these.
		/// </summary>
		private const int passTxtkId = 1;
		private const int authenticateUserButtonId = 2;
		private const int fullScreenViewerCheckId = 3;
		private const int fullScreenLabelId = 4;
		private const int configBtnId = 5;
		private const int numWidgets = 6;

		/* More stuff ... */
		private Thread flexManagerConnectionThread;
		/// <summary>
		/// A non-null value means a result is waiting; the success and exception paths both set it,
		/// and Update clears it after acting on it.
		/// </summary>
		private DesktopsResponse desktopsResponse;  // written in the thread, to share in update

		private Texture2D checkOnTex;
		private Texture2D checkOffTex;

		private bool isFullScreenViewer;


		/// <summary>
		/// An empty string means no credential was supplied from outside.
		/// </summary>
		String paramFlexUser = "";
		String paramFlexPassword = "";

		public UserAuthenticationScreen(monoRensaRiaClient pGame, BaseDesignType b) : base(pGame, b) {

			TextEdit userEdit = new TextEdit (widgetsLayer);
			userEdit.horizMargin = 26;
			userEdit.rectangle = new Rectangle (259, 270, 282, 62);
			userEdit.PlaceHolderText = Strings.User.ToLower();
			userEdit.SetText ("");
			userEdit.ActionHandler = delegate(TextEdit te) {
				RequestDesktopList ();
			};

			TextEdit passwordEdit = new TextEdit (widgetsLayer);
			passwordEdit.horizMargin = 26;
			passwordEdit.rectangle = new Rectangle (259, 316, 282, 62);
			passwordEdit.PlaceHolderText = Strings.Password.ToLower();
			passwordEdit.SetText ("");
			passwordEdit.IsPasswordType = true;
			passwordEdit.ActionHandler = delegate(TextEdit te) {
				RequestDesktopList();
			};

			Button loginButton = new Button (widgetsLayer);
			loginButton.rectangle = new Rectangle (259, 364, 282, 62);
			loginButton.ClickHandler = delegate(Button b) {
				RequestDesktopList ();
			};
				
			Button configButton = new Button (widgetsLayer);
			configButton.rectangle = configButtonRectangle;
			configButton.ClickHandler = delegate(Button b) {
				game.goToScreenState (monoRensaRiaClient.ScreenState.configuration);
			};

			// A plain button used as a checkbox: each click flips isFullScreenViewer and swaps its
			// image between check-on and check-off.
			Button fullScreenCheckBoxButton = new Button (widgetsLayer);
			fullScreenCheckBoxButton.rectangle = new Rectangle (500, 500, 32, 32);

			fullScreenCheckBoxButton.ClickHandler = delegate(Button b) {
				setFullScreenViewerValue(!isFullScreenViewer);
			};

			Label fullScreenLabel = new Label (widgetsLayer);
			fullScreenLabel.rectangle = new Rectangle (547, 504, 1, 1);
			fullScreenLabel.text = Strings.Full_screen;
			fullScreenLabel.fontColor = ConfigurationScreen.HelpTextColor;

			widgetsLayer.setWidgets (new Widget[] { userEdit, passwordEdit, loginButton, fullScreenCheckBoxButton, fullScreenLabel, configButton });
		}

		private String getUserName() {
			return ((TextEdit)widgetsLayer.getWidgets () [userTxtId]).GetText ();
		}

		private String getUserPassword() {
			return ((TextEdit)widgetsLayer.getWidgets () [passTxtkId]).GetText ();
		}

		public void setParameterCredentials(String flexUser, String flexPassword){
			paramFlexUser = flexUser;
			paramFlexPassword = flexPassword;
		}

		private void RequestDesktopList() {
			// The login button stays disabled while a request is pending: Enter in the text
			// fields starts no second one.
			if (!((Button)widgetsLayer.getWidgets () [authenticateUserButtonId]).isEnabled)
				return;
			// The fields are read here, on the UI thread, as they are when the request is asked for.
			string userName = getUserName ();
			string userPassword = getUserPassword ();
			ThreadStart threadPass = () => { 
				try {
					// A new FlexManager is built from the current Global settings on every
					// request, so configuration changes apply to the next login.
					FlexManager flexmanager = new FlexManager (Global.GetManagerName (), Global.GetManagerPort (), Global.GetUseWebProxy (),
						Global.GetProxyName (), Global.GetProxyPort (), Global.GetProxyUser (), Global.GetProxyPass (), Program.log);
					DesktopsRequest desktopRequest = new DesktopsRequest ();
					desktopRequest.hwaddress = Global.GetPhysicalID ();
					desktopRequest.username = userName;
					desktopRequest.password = userPassword;
					DesktopsResponse response = flexmanager.getDesktops (desktopRequest, this);
					desktopsResponse = response;
				}
				catch (Exception ex) {
					Program.log.WarnFormat ("UserAuthenticationScreen.RequestDesktopList Error: {0}", ex.Message);
					Program.log.WarnFormat ("Exception dump:\n{0}", ex);
					// An exception becomes an error response with the exception text appended,
					// which Update shows like any other failed status.
					DesktopsResponse errorReponse = new DesktopsResponse ();
					errorReponse.status = Strings.Error;
					errorReponse.message = Strings.Error_connecting_server+" "+ex.Message;
					desktopsResponse = errorReponse;
				}
			};
			// Disabling the buttons here stops a second request while one is pending.
			setStatusMessage(Strings.Connecting_server);

			disableButtons ();

			flexManagerConnectionThread = new Thread (threadPass);
			// As a background thread, a hanging connection does not keep the process alive when
			// the game exits.
			flexManagerConnectionThread.IsBackground = true;
			flexManagerConnectionThread.Name = "flexManagerConnectionUserAuthThread";
			flexManagerConnectionThread.Start ();
		}
			
		public override void LoadContent (ContentManager Content) {
			base.LoadContent (Content);

			Texture2D tex = Content.Load<Texture2D>("images/input1-normal");

			((TextEdit)widgetsLayer.getWidgets () [userTxtId]).texture = tex;
			((TextEdit)widgetsLayer.getWidgets () [passTxtkId]).texture = tex;

			// Index 2 is the login button; after centring, its label is moved up one pixel.
			Button loginButton = (Button)widgetsLayer.getWidgets () [2];
			loginButton.Texture = Content.Load<Texture2D>("images/button-notext");
			loginButton.setText (Strings.login);
			loginButton.CenterText ();
			loginButton.relativeTextPosition.Y--;

			/* Config button */
			Button configButton = (Button)widgetsLayer.getWidgets () [configBtnId];
			configButton.Texture = Content.Load<Texture2D>("images/button-config");
			configButton.TextureFocused = Content.Load<Texture2D>("images/button-config-focus");

			// The checkbox image reflects the value at load time; later changes go through
			// setFullScreenViewerValue.
			checkOnTex = Content.Load<Texture2D> ("images/check-on");
			checkOffTex = Content.Load<Texture2D> ("images/check-off");
			((Button)widgetsLayer.getWidgets () [fullScreenViewerCheckId]).Texture = isFullScreenViewer?checkOnTex:checkOffTex;
		}

		public override void Update(GameTime gameTime) { 
			if(desktopsResponse != null){
				// Only the status "SelectDesktop" counts as success; any other status, including
				// the Error set by the worker, takes the failure branch.
				if("SelectDesktop".Equals(desktopsResponse.status)){
					// Null clears both the error and the Connecting status.
					setErrorMessage (null);
					game.setDesktopList (desktopsResponse.desktops);
					game.UserName = getUserName ();
					game.UserPassword = getUserPassword ();
					game.setFullScreen (isFullScreenViewer);

					game.goToScreenState (monoRensaRiaClient.ScreenState.desktopSelection);
				}else{
					setErrorMessage (desktopsResponse.message); // error message
					// put cursor to password
					TextEdit passTxt = (TextEdit)widgetsLayer.getWidgets () [passTxtkId];
					widgetsLayer.FocusedWidget = passTxt;
					passTxt.SetText ("");
				}
				// Cleared so each response is handled once, and enabling the buttons again allows
				// a new request.
				desktopsResponse = null;
				enableButtons ();
			}
			base.Update (gameTime);
		}

		public override void Draw(SpriteBatch pSpriteBatch, GameTime gameTime) {
			DrawBackground (pSpriteBatch, gameTime);
			base.Draw(pSpriteBatch, gameTime);
		}

		public override void enterScreen() {
			
			// Base first, so focus starts on the first widget and the Enter guard is reset before
			// any auto-login.
			base.enterScreen ();
			if(paramFlexUser!=""){
				((TextEdit)widgetsLayer.getWidgets () [userTxtId]).SetText (paramFlexUser);
			}
			if(paramFlexPassword!=""){
				((TextEdit)widgetsLayer.getWidgets () [passTxtkId]).SetText (paramFlexPassword);
			}
			// The checkbox starts from the stored setting on each entry and is written back in
			// leaveScreen.
			setFullScreenViewerValue (Global.GetIsFullScreen ());

			// Auto-login only when both parameters are non-empty; the non-short-circuit &
			// evaluates both comparisons but gives the same result as &&.
			if(paramFlexUser!="" & paramFlexPassword!=""){ // if we already got the credentials - try to authenticate
				RequestDesktopList ();
			}
		}

		public override void leaveScreen() {
			// Saved on every exit, so the full-screen choice persists whether or not login
			// succeeded.
			Global.SetIsFullScreen (isFullScreenViewer);
			base.leaveScreen ();
		}

		private void enableButtons() {
			((Button)widgetsLayer.getWidgets () [authenticateUserButtonId]).isEnabled = true;
			((Button)widgetsLayer.getWidgets () [configBtnId]).isEnabled = true;
		}

		/// <summary>
		/// Config is disabled with login, so the screen cannot be switched to configuration while a
		/// request is pending.
		/// </summary>
		private void disableButtons() {
			((Button)widgetsLayer.getWidgets () [authenticateUserButtonId]).isEnabled = false;
			((Button)widgetsLayer.getWidgets () [configBtnId]).isEnabled = false;
		}

		/// <summary>
		/// Keeps the flag and the checkbox image in step.
		/// </summary>
		private void setFullScreenViewerValue(bool newVal){
			isFullScreenViewer = newVal;
			if(newVal){
				((Button)widgetsLayer.getWidgets () [fullScreenViewerCheckId]).Texture = checkOnTex;
			}else{
				((Button)widgetsLayer.getWidgets () [fullScreenViewerCheckId]).Texture = checkOffTex;
			}
		}
	}
}
