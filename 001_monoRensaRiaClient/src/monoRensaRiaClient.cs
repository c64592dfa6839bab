/*
 * Runs the MonoGame game loop and moves the client through a fixed set of screens, selected by the
 * ScreenState held in currentScreen. The constructor builds every screen, Initialize reads the
 * configuration and picks the first screen from ProgramMode, and LoadContent loads shared fonts
 * and textures plus each screen's assets. Each Update and Draw frame goes only to the screen
 * matching currentScreen. goToScreenState is the single place that changes currentScreen, calling
 * leaveScreen on the old screen before enterScreen on the new one. ProgramMode has to be set
 * before Initialize, since Initialize and LoadContent both branch on it.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using monoRensaRiaClient.Screens;
using AppKit;
using monoRensaRiaClient.Resources;
using System.Threading;

namespace monoRensaRiaClient
{
    public class monoRensaRiaClient : Game
    {
		/// <summary>
		/// closed is the default value of currentScreen, so the game starts there before Initialize
		/// runs. It has no screen of its own, and entering it calls Exit. main and menuOnMain both
		/// show the viewer screen and differ only in whether its menu is active.
		/// </summary>
		public enum ScreenState
		{
			closed,
			connectingManager,
			configuration,
			userAuthentication,
			desktopSelection,
			connectingGuest,
			main,
			menuOnMain,
			exiting
		}
        public GraphicsDeviceManager graphics;
        SpriteBatch spriteBatch;

		/// <summary>
		/// Fonts and textures are static and loaded only while still null, so they are created once
		/// per process and shared by every screen.
		/// </summary>
		public static SpriteFont FontHelpText;
		public static SpriteFont FontBottomLine;
		public static SpriteFont FontInput;
		public static SpriteFont FontNotification;
		public static SpriteFont FontShutdownNotification;
		public static SpriteFont FontButton;
		public static SpriteFont FontButtonSmall;

		public static Texture2D BlackTex;
		public static Texture2D WhiteTex;
		public static Texture2D SelectedItemTex;

		private ViewerScreen viewerScreen;
		private ConnectingGuestScreen connectingGuestScreen;
		private ConnectingManagerScreen connectingManagerScreen;
		private UserAuthenticationScreen userAuthenticationScreen;
		private DesktopSelectionScreen desktopSelectionScreen;
		private ConfigurationScreen configurationScreen;
		private ExitScreen exitScreen;

		/// <summary>
		/// While true, Draw neither clears nor draws any screen.
		/// </summary>
		private bool isLocalSessionLocked = false;
		private ScreenState currentScreen;

		private string WindowTitleStr;
		/// <summary>
		/// Setting it updates the window title, which falls back to the bare program name for null
		/// or empty values. It also passes the raw value on to the viewer screen.
		/// </summary>
		public string WindowTitle { 
			private get { return WindowTitleStr; } 
			set
			{
				WindowTitleStr = value;
				if (string.IsNullOrEmpty(value))
				{
					Window.Title = "rensaRiaClient";
				}
				else
				{
					Window.Title = "rensaRiaClient - " + value;
				}
				viewerScreen.SetTitle(value);
			}
		}
		public string UserName = "";
		public string UserPassword = "";
		private ProgramModeType ProgramMode;
		public authenticationType AuthMode;

/// <summary>
/// Screens are created here, but they get their content only in LoadContent, once the graphics
/// device exists. Content names such as fonts/Button resolve under the RootDirectory set below, and
/// the window starts at 800x600.
/// </summary>
public monoRensaRiaClient()
        {
        	graphics = new GraphicsDeviceManager(this);
        	Content.RootDirectory = "Platforms/rensaRia-Client-Mac/Content";

			viewerScreen = new ViewerScreen(this);
			connectingGuestScreen = new ConnectingGuestScreen(this, FormScreen.BaseDesignType.BlueBase);
			connectingManagerScreen = new ConnectingManagerScreen(this, FormScreen.BaseDesignType.BlueBase);
			userAuthenticationScreen = new UserAuthenticationScreen(this, FormScreen.BaseDesignType.WhiteBase);
			desktopSelectionScreen = new DesktopSelectionScreen(this, FormScreen.BaseDesignType.WhiteBase);
			configurationScreen = new ConfigurationScreen(this, FormScreen.BaseDesignType.WhiteBase);
			exitScreen = new ExitScreen(this, FormScreen.BaseDesignType.BlueBase);

			// Set size of window
			graphics.PreferredBackBufferWidth = 800;
			graphics.PreferredBackBufferHeight = 600;
        }

		/// <summary>
		/// Replaces the viewer restrictions with secConf exactly as given.
		/// configureSecurityGuestConnection instead merges them with Global.secParams.
		/// </summary>
		public void configureViewer(bool pIisFullscreen, bool pShowFPS, DesktopSecurityConfiguration secConf)
		{
			this.viewerScreen.configureScreen(pIisFullscreen, pShowFPS);
			this.viewerScreen.configureRestrictions(secConf);
		}

		public void setFullScreen(bool pIisFullscreen)
		{
			this.viewerScreen.setFullScreen(pIisFullscreen);
		}

		public void configureGuestConnection(SpiceConnectionParameters p)
		{
			connectingGuestScreen.setConnectionParameters(p);
		}

		/// <summary>
		/// Restrictions are merged into a fresh object: the command line's set first, then the
		/// per-desktop set. Global.secParams itself is only replaced by configureRestrictions.
		/// </summary>
		public void configureSecurityGuestConnection(DesktopSecurityConfiguration d)
		{
			DesktopSecurityConfiguration s = new DesktopSecurityConfiguration();
			s.addRestrictions(Global.secParams);
			s.addRestrictions(d);
			this.viewerScreen.configureRestrictions(s);
		}

		public void setProgramMode(ProgramModeType mode)
		{
			this.ProgramMode = mode;
		}

		public ProgramModeType getProgramMode()
		{
			return this.ProgramMode;
		}

		public void setParameterCredentials(string flexUser, string flexPassword)
		{
			this.userAuthenticationScreen.setParameterCredentials(flexUser, flexPassword);
		}

		/// <summary>
		/// Since currentScreen is still closed here, the leave step of the first goToScreenState
		/// does nothing.
		/// </summary>
		protected override void Initialize()
		{
			// Try to connect viewer to host
			viewerScreen.Initialize();

			// Read configuration file
			Global.ReadConfigFromFile();

			// Go to respective screen
			switch (ProgramMode) {
				case ProgramModeType.rensaRiaClient:
					// The configuration must already be read, or CheckConfig would judge defaults
					// and send the user to the configuration screen with an error message.
					if (Global.CheckConfig()) {
						goToScreenState(ScreenState.connectingManager);
					} else  {
						goToScreenState(ScreenState.configuration);
						configurationScreen.setErrorMessage(Strings.err_enter_valid_config);
					}
					break;
				case ProgramModeType.spiceClient:
					goToScreenState(ScreenState.connectingGuest);
					break;
				case ProgramModeType.config:
					goToScreenState(ScreenState.configuration);
					break;
			}

			// In MonoGame, base.Initialize calls LoadContent, so the first screen is entered
			// before its content is loaded.
			base.Initialize();
			// The glue is initialized before any printer from the configuration file is shared
			// through it.
			SpiceGlue.SpiceGlibGlueInitializeGlue();

			foreach(string printerName in Global.sharedPrintersInConfigFile)
				SpiceGlue.sharePrinter(printerName);
		}

		protected override void LoadContent()
		{
			// Create a new SpriteBatch, which can be used to draw textures
		    spriteBatch = new SpriteBatch(GraphicsDevice);

			// Load fonts
			if (FontBottomLine == null) FontBottomLine = this.Content.Load<SpriteFont>("fonts/BottomLine");
			if (FontButton == null) FontButton = this.Content.Load<SpriteFont>("fonts/Button");
			if (FontButtonSmall == null) FontButtonSmall = this.Content.Load<SpriteFont>("fonts/ButtonSmall");
			if (FontInput == null) FontInput = this.Content.Load<SpriteFont>("fonts/Input");
			if (FontNotification == null) FontNotification = this.Content.Load<SpriteFont>("fonts/Notification");
			if (FontShutdownNotification == null) FontShutdownNotification = this.Content.Load<SpriteFont>("fonts/ShutdownNotification");
			if (FontHelpText == null) FontHelpText = this.Content.Load<SpriteFont>("fonts/HelpText");

			// Create 1x1 textures used by some screens
			if (BlackTex == null)
			{
				BlackTex = new Texture2D(GraphicsDevice, 1, 1);
				Color[] colorBlack = new Color[]{Color.Black};
				BlackTex.SetData(colorBlack);
			}
			if (WhiteTex == null)
			{
				WhiteTex = new Texture2D(GraphicsDevice, 1, 1);
				Color[] colorWhite = new Color[]{Color.White};
				WhiteTex.SetData(colorWhite);
			}
			if (SelectedItemTex == null)
			{
				SelectedItemTex = new Texture2D(GraphicsDevice, 1, 1);
				// Light blue (204, 220, 226) used to highlight a selected item.
				Color[] colorLightBlue = new Color[]{new Color(0xCC, 0xDC, 0xE2)}; 
				SelectedItemTex.SetData(colorLightBlue);
			}

			// Load content for each screen
			viewerScreen.LoadContent(Content);
			connectingGuestScreen.LoadContent(Content);
			exitScreen.LoadContent(Content);
			// The manager-related screens (connecting, login, desktop choice, configuration) get
			// content only in the rensaRiaClient and config modes. spiceClient mode loads just the
			// viewer, guest connection and exit screens.
			if (ProgramMode == ProgramModeType.rensaRiaClient || ProgramMode == ProgramModeType.config) {
				connectingManagerScreen.LoadContent(Content);
				userAuthenticationScreen.LoadContent(Content);
				desktopSelectionScreen.LoadContent(Content);
				configurationScreen.LoadContent(Content);
			}
		}

		protected override void UnloadContent()
		{
		}

		protected override void Update(GameTime gameTime)
		{
			// main and menuOnMain both update the viewer. closed falls to the default branch,
			// which blocks the game thread for 5 s on each frame spent there.
			switch (currentScreen)
			{
				case ScreenState.connectingGuest:
					connectingGuestScreen.Update(gameTime);
					break;
				case ScreenState.main:
					viewerScreen.Update(gameTime);
					break;
				case ScreenState.menuOnMain:
					viewerScreen.Update(gameTime);
					break;
				case ScreenState.connectingManager:
					connectingManagerScreen.Update(gameTime);
					break;
				case ScreenState.userAuthentication:
					userAuthenticationScreen.Update(gameTime);
					break;
				case ScreenState.desktopSelection:
					desktopSelectionScreen.Update(gameTime);
					break;
				case ScreenState.configuration:
					configurationScreen.Update(gameTime);
					break;
				case ScreenState.exiting:
					exitScreen.Update(gameTime);
					break;
				default:
					Program.log.DebugFormat("Update state {0} not implemented. Sleeping", currentScreen);
					System.Threading.Thread.Sleep(5000);
					break;
			}

			base.Update(gameTime);
		}

		protected override void Draw(GameTime gameTime)
		{
			// While locked, nothing is cleared or drawn, but base.Draw still runs below.
			if (!isLocalSessionLocked)
			{
				GraphicsDevice.Clear(Color.CornflowerBlue); // Reset the background to cornflower blue

				spriteBatch.Begin(); // Begin drawing happens wherein the top left of the screen is (0,0), the x-coordinates increase horizontally and the y-coordinates increase vertically.

				switch (currentScreen)
				{
					case ScreenState.connectingGuest:
						connectingGuestScreen.Draw(spriteBatch, gameTime);
						break;
					case ScreenState.main:
						viewerScreen.Draw(spriteBatch, gameTime);
						break;
					case ScreenState.menuOnMain:
						viewerScreen.Draw(spriteBatch, gameTime);
						break;
					case ScreenState.connectingManager:
						connectingManagerScreen.Draw(spriteBatch, gameTime);
						break;
					case ScreenState.userAuthentication:
						userAuthenticationScreen.Draw(spriteBatch, gameTime);
						break;
					case ScreenState.desktopSelection:
						desktopSelectionScreen.Draw(spriteBatch, gameTime);
						break;
					case ScreenState.configuration:
						configurationScreen.Draw(spriteBatch, gameTime);
						break;
					case ScreenState.exiting:
						exitScreen.Draw(spriteBatch, gameTime);
						break;
					default:
						Program.log.ErrorFormat("Draw state {0} not implemented", currentScreen);
						break;
				}

				spriteBatch.End(); // End drawing
			}

			base.Draw(gameTime);
		}

		/// <summary>
		/// Moves to closed, which leaves the current screen and calls Exit, then saves the
		/// configuration. A save failure is only logged, so shutdown carries on.
		/// </summary>
		protected override void EndRun()
		{
			Program.log.DebugFormat("monoRensaRiaClient.EndRun()");
			goToScreenState(ScreenState.closed);

			try
			{
				Global.SaveConfigToFile();
			}
			catch (Exception e)
			{
				Program.log.Error(e);
			}	
		}

		/// <summary>
		/// Leaves the current screen, records the new state, then enters the new one. Between main
		/// and menuOnMain, the viewer is neither left nor re-entered; only its menu flag changes.
		/// For example, main to menuOnMain calls only setActivatedMenu(true), while main to exiting
		/// calls viewerScreen.leaveScreen and then exitScreen.enterScreen.
		/// </summary>
		public void goToScreenState(ScreenState newState)
		{
			Program.log.DebugFormat("monoRensaRiaClient.goToScreen({0})", newState);
			switch(currentScreen)
			{
				case ScreenState.connectingGuest:
					connectingGuestScreen.leaveScreen();
					break;
				case ScreenState.main:
				case ScreenState.menuOnMain:
					if (!(newState == ScreenState.main || newState == ScreenState.menuOnMain))
						viewerScreen.leaveScreen();
					break;
				case ScreenState.connectingManager:
					connectingManagerScreen.leaveScreen();
					break;
				case ScreenState.userAuthentication:
					userAuthenticationScreen.leaveScreen();
					break;
				case ScreenState.desktopSelection:
					desktopSelectionScreen.leaveScreen();
					break;
				case ScreenState.configuration:
					configurationScreen.leaveScreen();
					break;
				case ScreenState.exiting:
					exitScreen.leaveScreen();
					break;
				case ScreenState.closed:
					break;
				default:
					Program.log.ErrorFormat("goToScreen({0} leave state not implemented)", newState);
					break;
			}

			// Kept because currentScreen is overwritten before the enter step, which still needs
			// the old value for the viewer check.
			var previousState = currentScreen;
			currentScreen = newState;

			switch(newState)
			{
				case ScreenState.closed:
					Exit();
					break;
				case ScreenState.connectingGuest:
					connectingGuestScreen.enterScreen();
					break;
				case ScreenState.main:
					viewerScreen.setActivatedMenu(false);
					// Do not enter if the state is already main
					if ( !(previousState == ScreenState.main || previousState == ScreenState.menuOnMain) )
						viewerScreen.enterScreen(); 
					break;
				case ScreenState.menuOnMain:
					viewerScreen.setActivatedMenu(true);
					// Do not enter if the state is already main
					if ( !(previousState == ScreenState.main || previousState == ScreenState.menuOnMain) )
						viewerScreen.enterScreen();
					break;
				case ScreenState.connectingManager:
					connectingManagerScreen.enterScreen();
					break;
				case ScreenState.userAuthentication:
					userAuthenticationScreen.enterScreen();
					break;
				case ScreenState.desktopSelection:
					desktopSelectionScreen.enterScreen();
					break;
				case ScreenState.configuration:
					configurationScreen.enterScreen();
					break;
				case ScreenState.exiting:
					exitScreen.enterScreen();
					break;
				default:
					Program.log.ErrorFormat("goToScreen({0} enter state not implemented)", newState);
					break;
			}
		}

		public void setDesktopList(Desktop[] d)
		{
			this.desktopSelectionScreen.setDesktopList(d);
		}

		/// <summary>
		/// Setting Global.programExiting lets FlexManager's Pending loops stop after their current
		/// wait. The key window, if there is one, is closed through AppKit before the base handler
		/// runs.
		/// </summary>
		protected override void OnExiting(object sender, ExitingEventArgs args)
		{
			Program.log.Warn("rensaRiaClient Exiting");
			Global.programExiting = true;
			NSApplication.SharedApplication.KeyWindow?.Close();
			base.OnExiting(sender, args);
		}
    }
}
