using System;
using System.IO;
using System.Linq;
using System.Reflection;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using monoRensaRiaClient;
using monoRensaRiaClient.gui;

namespace monoRensaRiaClient.Screens
{
	/// <summary>
	/// Main screen: shows the guest display scaled to the window, draws the guest cursor and sends
	/// mouse input to the guest, with the menu overlay (ViewerScreenUILayer) and the notifications
	/// on top. The states main and menuOnMain share it; only the menu changes between them.
	/// Everything about the session goes through SpiceGlue.
	/// </summary>
	public class ViewerScreen : Screen
	{
		/// <summary>
		/// Window size used when no guest display size is known yet.
		/// </summary>
		private const int DEFAULT_WIDTH = 800;
		private const int DEFAULT_HEIGHT = 600;
		/// <summary>
		/// The glue fills at most a 64x64 cursor.
		/// </summary>
		private const int CURSOR_BUFFER_SIZE = 64 * 64;

		private ViewerScreenUILayer uiLayer;
		public NotificationController notificationController;
		private Viewer.MouseInputStateHandler mouseHandler = new Viewer.MouseInputStateHandler();

		/* Configuration */
		private bool isFullScreen;
		private bool showFPS;
		private string windowTitle;
		private DesktopSecurityConfiguration restrictions = new DesktopSecurityConfiguration();

		/* Guest display. displayWidth x displayHeight is the size of displayBuffer and
		 * displayTexture; 0 means nothing has been fetched yet. */
		private int[] displayBuffer;
		private Texture2D displayTexture;
		private int displayWidth;
		private int displayHeight;

		/* Guest cursor */
		private uint cursorId;
		private int[] cursorBuffer = new int[CURSOR_BUFFER_SIZE];
		private SpiceGlue.SpiceGlibGlueCursorData cursorData = new SpiceGlue.SpiceGlibGlueCursorData();
		private Texture2D cursorTexture;
		private Point cursorHotSpot;
		private Vector2 cursorPosition;
		/// <summary>
		/// True when the client draws the guest cursor (the glue's showInClient). Shown as the
		/// mouse mode in the menu's bottom line.
		/// </summary>
		public bool ClientModeCursor { get; private set; }
		private bool guestControlsCursor;

		/* Window. windowWidth x windowHeight is the back buffer size seen by the last update;
		 * requestedWidth x requestedHeight the size this screen asked for last and the window has
		 * not taken yet, so any other size comes from the user resizing the window. */
		private int windowWidth;
		private int windowHeight;
		private int requestedWidth;
		private int requestedHeight;
		private bool userResized;

		/* Session */
		private bool isOnScreen;
		private bool inactivityStarted;
		private bool wasActive;
		private KeyboardState previousKeybState;

		/* FPS */
		private int frameCounter;
		private int fps;
		private TimeSpan fpsTime;

		public ViewerScreen(monoRensaRiaClient pGame) : base(pGame)
		{
		}

		/// <summary>
		/// Runs before LoadContent. The title and restrictions may have been set before, so they
		/// are handed to the menu here.
		/// </summary>
		public void Initialize()
		{
			Program.log.DebugFormat("ViewerScreen.Initialize()");
			uiLayer = new ViewerScreenUILayer();
			uiLayer.SetTitle(windowTitle);
			uiLayer.Initialize(game, this);
			applyRestrictionsToMenu();

			notificationController = new NotificationController();
		}

		public override void LoadContent(ContentManager Content)
		{
			uiLayer.LoadContent(Content);
			notificationController.Initialize(game.GraphicsDevice);
		}

		public void configureScreen(bool fullscreen, bool pShowFPS)
		{
			Program.log.DebugFormat("ViewerScreen.configureScreen(fullscreen: {0}, showFPS: {1})", fullscreen, pShowFPS);
			isFullScreen = fullscreen;
			showFPS = pShowFPS;
		}

		/// <summary>
		/// Only records the choice; it is applied when the screen is entered.
		/// </summary>
		public void setFullScreen(bool fullscreen)
		{
			Program.log.DebugFormat("ViewerScreen.setFullScreen({0})", fullscreen);
			isFullScreen = fullscreen;
		}

		public void SetTitle(string t)
		{
			windowTitle = t;
			if (uiLayer != null) {
				uiLayer.SetTitle(t);
			}
		}

		/// <summary>
		/// May be called before Initialize (from the command line) and again per desktop. The
		/// application menu's power items read Global.secParams, so it follows these restrictions
		/// too.
		/// </summary>
		public void configureRestrictions(DesktopSecurityConfiguration conf)
		{
			Program.log.DebugFormat("ViewerScreen.configureRestrictions(usb: {0}, h2g: {1}, g2h: {2}, power: {3}, printing: {4}, inactivity: {5})",
				conf.enable_usb_redir, conf.enable_copy_paste_h2g, conf.enable_copy_paste_g2h,
				conf.enable_power_actions, conf.enable_printing, conf.inactivity_timeout);
			restrictions = conf;
			Global.secParams = conf;
			if (conf.inactivity_timeout != 0) {
				Viewer.InactivityController.maxIdleSeconds = conf.inactivity_timeout;
			}
			applyRestrictionsToMenu();
		}

		private void applyRestrictionsToMenu()
		{
			if (uiLayer == null)
				return;
			uiLayer.showFMPInterface = restrictions.enable_printing;
			uiLayer.showUSBRedirInterface = restrictions.enable_usb_redir;
			uiLayer.setShowPowerEventsInterface(restrictions.enable_power_actions);
		}

		public void setActivatedMenu(bool v)
		{
			Program.log.DebugFormat("ViewerScreen.setActivatedMenu({0})", v);
			uiLayer.setActivatedMenu(v);
		}

		public override void enterScreen()
		{
			Program.log.DebugFormat("ViewerScreen.enterScreen()");
			isOnScreen = true;
			inactivityStarted = false;
			wasActive = false;
			userResized = false;
			windowWidth = 0;
			windowHeight = 0;
			// A zero size makes the glue report the display as changed, so the first update
			// fetches it.
			displayWidth = 0;
			displayHeight = 0;
			cursorId = 0;
			previousKeybState = Keyboard.GetState();

			// The window takes the guest display's size.
			int w = 0, h = 0;
			short hasDisplay = SpiceGlue.SpiceGlibGlueLockDisplayBuffer(ref w, ref h);
			SpiceGlue.SpiceGlibGlueUnlockDisplayBuffer();
			if (hasDisplay == 0 || w <= 0 || h <= 0) {
				w = DEFAULT_WIDTH;
				h = DEFAULT_HEIGHT;
			}
			Program.log.DebugFormat("ViewerScreen.enterScreen() guest display {0}x{1}, fullscreen: {2}", w, h, isFullScreen);
			game.Window.AllowUserResizing = true;
			applyScreenMode(w, h);
			uiLayer.setFullScreenState(isFullScreen);

			KeyboardMessageFilterManager.enableSpiceKeyboard(this);
			AppDelegate.InitClipboard(restrictions.enable_copy_paste_h2g, restrictions.enable_copy_paste_g2h);

			// Upload plug-in, only for a user who signed in.
			if (PluggableFileUpload.useFileUploadService && !string.IsNullOrEmpty(game.UserName)) {
				try {
					PluggableFileUpload.assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "ValvafenUploadFiles.dll"));
					Type uploadType = PluggableFileUpload.assembly.GetType("Valvafen.UploadFiles.UploadServiceController")
						?? PluggableFileUpload.assembly.GetTypes().First(t => typeof(IUploadService).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract);
					PluggableFileUpload.uploadService = (IUploadService)Activator.CreateInstance(uploadType, game.UserName, game.UserPassword);
					PluggableFileUpload.isUploadFileServiceConnected = true;
				} catch (Exception e) {
					Program.log.Error("FUPL: Could not load the file upload service.", e);
					PluggableFileUpload.isUploadFileServiceConnected = false;
				}
			}

			notificationController.AddNotification(new Notification(Resources.Strings.notif_shiftF9_show_menu));
		}

		public override void leaveScreen()
		{
			Program.log.DebugFormat("ViewerScreen.leaveScreen()");
			isOnScreen = false;
			KeyboardMessageFilterManager.disableSpiceKeyboard();
			AppDelegate.StopClipboardPooling();

			if (PluggableFileUpload.isUploadFileServiceConnected) {
				try {
					PluggableFileUpload.uploadService.CloseUploadService();
				} catch (Exception e) {
					Program.log.Error("FUPL: Could not close the file upload service.", e);
				}
				PluggableFileUpload.isUploadFileServiceConnected = false;
			}

			notificationController.SetShutdownNotification(null);
			game.IsMouseVisible = true;
		}

		public override void Update(GameTime gameTime)
		{
			// Session ended or lost: the main loop thread has returned.
			if (Global.connectionEnded || Global.connectionLost) {
				Program.log.DebugFormat("ViewerScreen.Update() connection ended (ended: {0}, lost: {1})", Global.connectionEnded, Global.connectionLost);
				game.goToScreenState(monoRensaRiaClient.ScreenState.exiting);
				return;
			}

			// Inactivity
			if (!inactivityStarted) {
				Viewer.InactivityController.start(this, gameTime);
				inactivityStarted = true;
			}
			bool inactivityDetected;
			Viewer.InactivityController.Update(gameTime, out inactivityDetected);
			if (inactivityDetected) {
				Program.log.DebugFormat("ViewerScreen.Update() closing the session for inactivity");
				Global.inactivityClose = true;
				SpiceGlue.SpiceGlibGlue_Disconnect();
				game.goToScreenState(monoRensaRiaClient.ScreenState.exiting);
				return;
			}

			updateFocus();
			updateDisplay();
			updateWindowSize();
			updateCursor();

			updateKeyboard();
			// A hot key may have closed the program.
			if (!isOnScreen)
				return;

			updateMouse(gameTime);
			// The menu's exit button closes the program from inside the mouse handling.
			if (!isOnScreen)
				return;

			uiLayer.Update();
			notificationController.Update(gameTime);
		}

		/// <summary>
		/// Gaining focus hands the host clipboard to the guest, losing it fetches the guest
		/// clipboard; each only where the restrictions allow that direction.
		/// </summary>
		private void updateFocus()
		{
			bool isActive = game.IsActive;
			if (isActive == wasActive)
				return;
			wasActive = isActive;
			if (isActive) {
				Program.log.DebugFormat("ViewerScreen: focus gained");
				SpiceGlue.SpiceGlibGlueOnGainFocus();
				if (restrictions.enable_copy_paste_h2g) {
					AppDelegate.RefreshClipboard();
				}
			} else {
				Program.log.DebugFormat("ViewerScreen: focus lost");
				SpiceGlue.SpiceGlibGlueOnLoseFocus();
				if (restrictions.enable_copy_paste_g2h) {
					AppDelegate.StartClipboardPooling();
				}
			}
		}

		/// <summary>
		/// Copies the guest display into the texture when the glue reports a change. A new guest
		/// size resizes the window to it, unless in full screen or the user resized the window.
		/// </summary>
		private void updateDisplay()
		{
			if (SpiceGlue.SpiceGlibGlueIsDisplayBufferUpdated(displayWidth, displayHeight) == 0)
				return;

			int w = 0, h = 0;
			short hasDisplay = SpiceGlue.SpiceGlibGlueLockDisplayBuffer(ref w, ref h);
			SpiceGlue.SpiceGlibGlueUnlockDisplayBuffer();
			if (hasDisplay == 0 || w <= 0 || h <= 0)
				return;

			// The guest size may change between the two calls; the glue then reports the new size
			// and the buffer is reallocated once.
			bool updated = false;
			for (int tries = 0; tries < 2 && !updated && w > 0 && h > 0; tries++) {
				if (displayBuffer == null || displayBuffer.Length != w * h) {
					displayBuffer = new int[w * h];
				}
				updated = (SpiceGlue.SpiceGlibGlueUpdateDisplayData(displayBuffer, ref w, ref h) != 0);
			}
			if (!updated)
				return;

			if (displayTexture == null || displayTexture.Width != w || displayTexture.Height != h) {
				Program.log.DebugFormat("ViewerScreen: guest display size {0}x{1}", w, h);
				if (displayTexture != null) {
					displayTexture.Dispose();
				}
				displayTexture = new Texture2D(game.GraphicsDevice, w, h, false, SurfaceFormat.Color);
				if (!isFullScreen && !userResized && (w != requestedWidth || h != requestedHeight)) {
					setWindowSize(w, h);
				}
			}
			displayWidth = w;
			displayHeight = h;
			displayTexture.SetData<int>(displayBuffer, 0, w * h);
		}

		private void updateCursor()
		{
			uint newCursorId = cursorId;
			uint showInClient = ClientModeCursor ? 1u : 0u;
			if (SpiceGlue.SpiceGlibGlueGetCursor(cursorId, ref newCursorId, ref showInClient, cursorData, cursorBuffer) != 0) {
				cursorId = newCursorId;
				int w = (int)cursorData.width;
				int h = (int)cursorData.height;
				Program.log.DebugFormat("ViewerScreen: new guest cursor {0} ({1}x{2}, hot spot {3},{4})", cursorId, w, h, cursorData.hot_x, cursorData.hot_y);
				if (cursorTexture != null) {
					cursorTexture.Dispose();
					cursorTexture = null;
				}
				if (w > 0 && h > 0 && w * h <= cursorBuffer.Length) {
					// Cursor pixels come with straight alpha; SpriteBatch expects premultiplied.
					Color[] pixels = new Color[w * h];
					for (int i = 0; i < pixels.Length; i++) {
						int p = cursorBuffer[i];
						pixels[i] = Color.FromNonPremultiplied(p & 0xFF, (p >> 8) & 0xFF, (p >> 16) & 0xFF, (p >> 24) & 0xFF);
					}
					cursorTexture = new Texture2D(game.GraphicsDevice, w, h, false, SurfaceFormat.Color);
					cursorTexture.SetData(pixels);
					cursorHotSpot = new Point((int)cursorData.hot_x, (int)cursorData.hot_y);
				}
			}
			ClientModeCursor = (showInClient != 0);

			// Guest pointer position in window coordinates; the local mouse while unknown.
			int x = 0, y = 0;
			if (SpiceGlue.SpiceGlibGlueGetCursorPosition(ref x, ref y) != 0) {
				Vector2 scale = getScale();
				cursorPosition = new Vector2(x * scale.X, y * scale.Y);
			} else {
				MouseState m = Mouse.GetState();
				cursorPosition = new Vector2(m.X, m.Y);
			}
		}

		/// <summary>
		/// A new window size is passed to the menu and the notifications. A size this screen did
		/// not ask for comes from the user, and the guest is asked to take it.
		/// </summary>
		private void updateWindowSize()
		{
			int w = game.GraphicsDevice.PresentationParameters.BackBufferWidth;
			int h = game.GraphicsDevice.PresentationParameters.BackBufferHeight;
			if (w == windowWidth && h == windowHeight)
				return;

			Program.log.DebugFormat("ViewerScreen: window size {0}x{1}", w, h);
			windowWidth = w;
			windowHeight = h;
			uiLayer.Resize(w, h);
			notificationController.ResizeScreen(w, h);

			if (!isFullScreen && (w != requestedWidth || h != requestedHeight)) {
				Program.log.DebugFormat("ViewerScreen: window resized by the user to {0}x{1}", w, h);
				userResized = true;
				SpiceGlue.SpiceGlibRecalcGeometry(0, 0, w, h);
			}
			requestedWidth = requestedHeight = 0;
		}

		/// <summary>
		/// The keys named by the help texts: Shift+F8 full screen on/off, Shift+F9 menu on/off,
		/// Shift+F10 minimise. Each fires on the frame the key goes down.
		/// </summary>
		private void updateKeyboard()
		{
			KeyboardState keybState = Keyboard.GetState();
			bool shiftDown = keybState.IsKeyDown(Keys.LeftShift) || keybState.IsKeyDown(Keys.RightShift);

			if (shiftDown && isNewKeyDown(keybState, Keys.F8)) {
				Program.log.DebugFormat("ViewerScreen: Shift+F8 pressed");
				if (isFullScreen) {
					mainScreenRequestEndFullScreen();
				} else {
					mainScreenRequestFullScreen();
				}
			}
			if (shiftDown && isNewKeyDown(keybState, Keys.F9)) {
				Program.log.DebugFormat("ViewerScreen: Shift+F9 pressed");
				if (uiLayer.activatedMenu) {
					game.goToScreenState(monoRensaRiaClient.ScreenState.main);
				} else {
					game.goToScreenState(monoRensaRiaClient.ScreenState.menuOnMain);
				}
			}
			if (shiftDown && isNewKeyDown(keybState, Keys.F10)) {
				Program.log.DebugFormat("ViewerScreen: Shift+F10 pressed");
				mainScreenRequestMinimizeScreen();
			}

			previousKeybState = keybState;
		}

		private bool isNewKeyDown(KeyboardState keybState, Keys key)
		{
			return keybState.IsKeyDown(key) && !previousKeybState.IsKeyDown(key);
		}

		/// <summary>
		/// The menu, or the button that opens it, takes the mouse first; otherwise it goes to the
		/// guest. Over the menu button the host cursor is shown.
		/// </summary>
		private void updateMouse(GameTime gameTime)
		{
			MouseState mouseState = Mouse.GetState();
			bool mouseExitEvent;
			bool handledByMenu = uiLayer.UpdateMouseInput(gameTime, new Point(mouseState.X, mouseState.Y), out mouseExitEvent);
			if (!isOnScreen)
				return;

			if (uiLayer.activatedMenu)
				return;

			if (handledByMenu) {
				if (guestControlsCursor) {
					endGuestControlledCursor();
				}
				return;
			}
			if (!guestControlsCursor) {
				startGuestControlledCursor();
			}

			if (game.IsActive) {
				mouseHandler.handle(mouseState, Vector2.Zero, getScale());
			}
		}

		/// <summary>
		/// Window pixels per guest pixel; the guest display is stretched to the window.
		/// </summary>
		private Vector2 getScale()
		{
			if (displayWidth <= 0 || displayHeight <= 0 || windowWidth <= 0 || windowHeight <= 0)
				return Vector2.One;
			return new Vector2((float)windowWidth / displayWidth, (float)windowHeight / displayHeight);
		}

		public override void Draw(SpriteBatch pSpriteBatch, GameTime gameTime)
		{
			int w = game.GraphicsDevice.PresentationParameters.BackBufferWidth;
			int h = game.GraphicsDevice.PresentationParameters.BackBufferHeight;
			Rectangle screenRectangle = new Rectangle(0, 0, w, h);

			// Black below the display, so the display shows the same whatever its alpha bytes.
			pSpriteBatch.Draw(monoRensaRiaClient.BlackTex, screenRectangle, Color.White);
			if (displayTexture != null) {
				pSpriteBatch.Draw(displayTexture, screenRectangle, Color.White);
			}

			if (uiLayer.activatedMenu) {
				pSpriteBatch.Draw(monoRensaRiaClient.BlackTex, screenRectangle, Color.White * 0.7f);
			} else if (ClientModeCursor && cursorTexture != null) {
				pSpriteBatch.Draw(cursorTexture,
					new Vector2(cursorPosition.X - cursorHotSpot.X, cursorPosition.Y - cursorHotSpot.Y), Color.White);
			}

			uiLayer.Draw(pSpriteBatch, gameTime);
			notificationController.Draw(pSpriteBatch, gameTime);

			if (showFPS) {
				frameCounter++;
				if (gameTime.TotalGameTime.Subtract(fpsTime).TotalMilliseconds >= 1000) {
					fps = frameCounter;
					frameCounter = 0;
					fpsTime = gameTime.TotalGameTime;
				}
				string fpsText = "FPS: " + fps;
				Vector2 textSize = monoRensaRiaClient.FontBottomLine.MeasureString(fpsText);
				pSpriteBatch.Draw(monoRensaRiaClient.BlackTex,
					new Rectangle(4, h - (int)textSize.Y - 8, (int)textSize.X + 8, (int)textSize.Y + 4), Color.White * 0.6f);
				pSpriteBatch.DrawString(monoRensaRiaClient.FontBottomLine, fpsText,
					new Vector2(8, h - textSize.Y - 6), Color.White);
			}
		}

		/// <summary>
		/// Full screen takes the display's size without a mode switch; a window takes the given
		/// size.
		/// </summary>
		private void applyScreenMode(int width, int height)
		{
			if (isFullScreen) {
				DisplayMode mode = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode;
				requestedWidth = mode.Width;
				requestedHeight = mode.Height;
				game.graphics.HardwareModeSwitch = false;
				game.graphics.PreferredBackBufferWidth = mode.Width;
				game.graphics.PreferredBackBufferHeight = mode.Height;
				game.graphics.IsFullScreen = true;
				game.graphics.ApplyChanges();
			} else {
				// Full screen is left first, so the window size is applied to the window.
				if (game.graphics.IsFullScreen) {
					game.graphics.IsFullScreen = false;
					game.graphics.ApplyChanges();
				}
				setWindowSize(width, height);
			}
		}

		private void setWindowSize(int width, int height)
		{
			Program.log.DebugFormat("ViewerScreen.setWindowSize({0}x{1})", width, height);
			requestedWidth = width;
			requestedHeight = height;
			game.graphics.PreferredBackBufferWidth = width;
			game.graphics.PreferredBackBufferHeight = height;
			game.graphics.ApplyChanges();
		}

		public void mainScreenRequestFullScreen()
		{
			Program.log.DebugFormat("ViewerScreen.mainScreenRequestFullScreen()");
			isFullScreen = true;
			applyScreenMode(displayWidth, displayHeight);
			uiLayer.setFullScreenState(true);
		}

		public void mainScreenRequestEndFullScreen()
		{
			Program.log.DebugFormat("ViewerScreen.mainScreenRequestEndFullScreen()");
			isFullScreen = false;
			userResized = false;
			if (displayWidth > 0 && displayHeight > 0) {
				applyScreenMode(displayWidth, displayHeight);
			} else {
				applyScreenMode(DEFAULT_WIDTH, DEFAULT_HEIGHT);
			}
			uiLayer.setFullScreenState(false);
		}

		public void mainScreenRequestMinimizeScreen()
		{
			Program.log.DebugFormat("ViewerScreen.mainScreenRequestMinimizeScreen()");
			var window = AppKit.NSApplication.SharedApplication.KeyWindow;
			if (window == null) {
				Program.log.DebugFormat("ViewerScreen.mainScreenRequestMinimizeScreen() no key window");
				return;
			}
			window.Miniaturize(window);
		}

		/// <summary>
		/// The menu's exit button: ends the session and closes the program.
		/// </summary>
		public void requestCloseConnection()
		{
			Program.log.DebugFormat("ViewerScreen.requestCloseConnection()");
			SpiceGlue.SpiceGlibGlue_Disconnect();
			game.goToScreenState(monoRensaRiaClient.ScreenState.closed);
		}

		/// <summary>
		/// The host cursor is shown, e.g. while the menu is open.
		/// </summary>
		public void endGuestControlledCursor()
		{
			Program.log.DebugFormat("ViewerScreen.endGuestControlledCursor()");
			guestControlsCursor = false;
			game.IsMouseVisible = true;
		}

		/// <summary>
		/// The host cursor is hidden while the guest controls the pointer.
		/// </summary>
		public void startGuestControlledCursor()
		{
			Program.log.DebugFormat("ViewerScreen.startGuestControlledCursor()");
			guestControlsCursor = true;
			game.IsMouseVisible = false;
		}
	}
}
