/*
 * Base for form-style screens. It draws the branding, the version and physical ID along the
 * bottom, the widget layer and a one-line message bar. Each frame it feeds typed text, key presses
 * and the mouse to the widgets. Text from the window's TextInput event is queued and drained in
 * Update, and messages from other threads queued by showMessage become the status text there.
 * enterScreen subscribes to text input and leaveScreen unsubscribes, so the two must be called in
 * pairs.
 */
using System;
using System.Collections.Concurrent;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using monoRensaRiaClient;
using monoRensaRiaClient.gui;
using monoRensaRiaClient.Resources;

namespace monoRensaRiaClient.Screens {
	/// <summary>
	/// This screen has a message bar.
	/// </summary>
	public abstract class FormScreen : Screen {

		/// <summary>
		/// Picks the look: WhiteBase draws the toolbar, toolbar logo and client logo with light
		/// bottom text, and BlueBase draws a single logo with dark bottom text.
		/// </summary>
		public enum BaseDesignType { BlueBase, WhiteBase }

		private BaseDesignType theBaseDesign;
	
		/* Constants */
		protected const int WIDTH  = 800;
		protected const int HEIGHT = 600;
		/* Textures */
		protected Texture2D background;
		protected Texture2D Messagebackground;  // Horizontal bar for showing messages
		private Texture2D logo;
		/* Positions */
		protected Vector2 ZeroPos = new Vector2(0f, 0f);
		protected Vector2 MessageBackgroundPos = new Vector2(0f, 49f);
		private Vector2 logoPos = new Vector2(150f, 200f);
		/* Colors */
		private Color BottomLineFontColor;
		private const int BottomLineTextMargin = 24;
		private Color fontErrorColor = new Color(255,91,0);
		private Color fontNotificationColor = new Color(255,255,255);
		public readonly Color darkTextColor = new Color (33,48,53);
		public readonly Color lightTextColor = new Color (188, 188, 188);


		/* round rensaRia logo in the top left */
		protected Texture2D logoToolbar;
		protected Vector2 logoToolBarPos = new Vector2(9f, 9f);

		/* Client logo */
		protected Texture2D bgToolbar;

		private Texture2D logoClient;
		protected Vector2 logoClientPos = new Vector2(254f, 133f); 
		protected Rectangle configButtonRectangle = new Rectangle(763, 12, 25, 25);

		/* General values */
		protected TimeSpan? enterScreenTime;                        // The time at which the screen is entered. NULL until the first update.
		private ConcurrentQueue<char> charInputQueue = new ConcurrentQueue<char>();  // shared queue with XNA interface
		protected WidgetsLayer widgetsLayer;

		/// <summary>
		/// Previous frame's keyboard tells new presses from held keys; it starts as the default
		/// state, so every key held in the first frame counts as new.
		/// </summary>
		private KeyboardState previousKeybState;
		private Keys lastPressedKey;
		private TimeSpan timeLastPressedKey;
		private const int AutoRepeatDelayMillis = 150;
		private String errorMessage;
		private String statusMessage;
		// For async notification of screens
		private ConcurrentQueue<String> messagesQ = new ConcurrentQueue<String>();

		protected FormScreen (monoRensaRiaClient pGame, BaseDesignType pBaseDesign) : base (pGame) {
			this.theBaseDesign = pBaseDesign;
			this.widgetsLayer = new WidgetsLayer (game);
		}

		/// <summary>
		/// Error and status messages exclude each other: setting one clears the other, and Draw
		/// shows whichever is non-empty.
		/// </summary>
		public void setErrorMessage(string s) {
			statusMessage = null;
			errorMessage = s;
		}

		public void setStatusMessage(string s) {
			errorMessage = null;
			statusMessage = s;
		}

		/// <summary>
		/// Only the textures the chosen design draws are loaded; with BlueBase, bgToolbar,
		/// logoToolbar and logoClient stay null, matching the Draw branch that never uses them.
		/// </summary>
		public override void LoadContent (ContentManager Content) {
			this.Messagebackground = Content.Load<Texture2D> ("images/bg-notifications-bar");
			if (theBaseDesign == BaseDesignType.WhiteBase) { 
				background = Content.Load<Texture2D>("images/bg-backgroundwhite"); 
				bgToolbar = Content.Load<Texture2D>("images/bg-toolbar");
				logoToolbar = Content.Load<Texture2D>("images/logo-rensaRia-toolbar");
				logoClient = Content.Load<Texture2D>("images/logo-client");
				BottomLineFontColor = lightTextColor; 
			}
			else {
				background = Content.Load<Texture2D>("images/bg-backgroundblue"); 
				logo = Content.Load<Texture2D> ("images/logo-rensaRia-connecting-manager");
				BottomLineFontColor = darkTextColor; 
			}
		} 

		/// <summary>
		/// Draw does not call this, so a subclass draws the background itself before base.Draw.
		/// </summary>
		public void DrawBackground(SpriteBatch pSpriteBatch, GameTime gameTime) {
			pSpriteBatch.Draw (background, new Rectangle (0, 0, WIDTH, HEIGHT), Color.White);
		}

		public override void Draw(SpriteBatch pSpriteBatch, GameTime gameTime) {
			if (theBaseDesign == BaseDesignType.WhiteBase) {
				pSpriteBatch.Draw (bgToolbar, ZeroPos, Color.White);
				pSpriteBatch.Draw (logoToolbar, logoToolBarPos, Color.White);

				pSpriteBatch.Draw (logoClient, logoClientPos, Color.White);
			} else {
				pSpriteBatch.Draw (logo, logoPos, Color.White);
			}
			// Print version at bottom right
			string versionString = Strings.version + " " + Global.GetProgramVersion ();
			// Right-aligned with a 24-pixel margin: a 120-pixel-wide, 16-pixel-high string lands
			// at x = 800 - 120 - 24 = 656, y = 600 - 16 - 24 = 560.
			Vector2 textSize = monoRensaRiaClient.FontBottomLine.MeasureString (versionString);
			pSpriteBatch.DrawString (monoRensaRiaClient.FontBottomLine, versionString,
			                         new Vector2 (WIDTH - textSize.X - 24, HEIGHT - textSize.Y - BottomLineTextMargin),
				BottomLineFontColor);

			// Print the ID at the bottom left
			string pIDstring = Strings.ID + " " + Global.GetPhysicalID ();
			Vector2 textPIDSize = monoRensaRiaClient.FontBottomLine.MeasureString (pIDstring);
			pSpriteBatch.DrawString (monoRensaRiaClient.FontBottomLine, pIDstring,
				                        new Vector2 (24, HEIGHT - textPIDSize.Y - 24),
				BottomLineFontColor);

			// Print UI controls
			widgetsLayer.Draw (pSpriteBatch, gameTime);

			// Print messages
			if (!string.IsNullOrEmpty (errorMessage)) {
				// The error wins; the status message is drawn only when no error text is set, and
				// the bar goes on last so it covers what lies below.
				pSpriteBatch.Draw (this.Messagebackground, MessageBackgroundPos, Color.White);
				Vector2 errorSize = monoRensaRiaClient.FontNotification.MeasureString (errorMessage);
				// Vertically centred and indented 24 pixels: a 40-pixel bar with 20-pixel-high
				// text gives a 10-pixel offset.
				Vector2 errorPos = MessageBackgroundPos +
				                      new Vector2 (24, (Messagebackground.Height - errorSize.Y) / 2);
				pSpriteBatch.DrawString (monoRensaRiaClient.FontNotification, errorMessage, 
					errorPos, this.fontErrorColor);
			} else if (!string.IsNullOrEmpty (statusMessage)) {
				pSpriteBatch.Draw (this.Messagebackground, MessageBackgroundPos, Color.White);
				Vector2 statusSize = monoRensaRiaClient.FontNotification.MeasureString (statusMessage);
				Vector2 statusPos = MessageBackgroundPos +
				                      new Vector2 (24, (Messagebackground.Height - statusSize.Y) / 2);
				pSpriteBatch.DrawString (monoRensaRiaClient.FontNotification, statusMessage, statusPos, this.fontNotificationColor);
			}
		}

		/// <summary>
		/// Callable from any thread, because the message is only queued and Update turns it into
		/// the status message on the game thread.
		/// </summary>
		public void showMessage(String m)
		{
			messagesQ.Enqueue(m);
		}
			
		/* Called each frame */
		public override void Update (GameTime gameTime) { 
			if (enterScreenTime == null) {
				enterScreenTime = gameTime.TotalGameTime;
			}
			char ch;
			while (charInputQueue.TryDequeue (out ch)) {
				/* CR only dispatch after a while to make sure it's not the keyboard <enter> em up */
				if (ch == '\r') {
					TimeSpan ts = gameTime.TotalGameTime;
					ts = ts.Subtract ((TimeSpan)enterScreenTime);
					// With entry stamped at 5000 ms, a carriage return handled at 5200 ms is
					// dropped and one at 5400 ms is passed to the widgets.
					if (ts.TotalMilliseconds > 300) {
						widgetsLayer.handleTextInput (ch);
					} else {
						Program.log.DebugFormat("Ignoring enter keypress");
					}

				} else {  // Dispatch normally
					widgetsLayer.handleTextInput (ch);
				}
			}

			// Process keyboard
			KeyboardState keybState = Keyboard.GetState ();
			Boolean shiftDown = keybState.IsKeyDown (Keys.LeftShift) || keybState.IsKeyDown (Keys.RightShift);

			// Each key that is down now but was not down in the previous frame gets one OnKeyDown;
			// if several start together, the last one enumerated becomes the repeat key.
			foreach (Keys key in keybState.GetPressedKeys()) {
				if (!previousKeybState.IsKeyDown(key)) {
					widgetsLayer.OnKeyDown(key, shiftDown);
					lastPressedKey = key;
					timeLastPressedKey = gameTime.TotalGameTime;
				}
			}
			if (!keybState.IsKeyDown(lastPressedKey))
				lastPressedKey = Keys.None;
			if (lastPressedKey != Keys.None) {
				TimeSpan dif = gameTime.TotalGameTime.Subtract (timeLastPressedKey);
				// The timestamp advances by exactly 150 ms rather than to now, which keeps a
				// steady rate: pressed at 1000 ms, frames at 1160 and 1310 ms each repeat and move
				// it to 1150 and 1300. At most one repeat goes out per frame.
				if (dif.TotalMilliseconds > AutoRepeatDelayMillis) {
					widgetsLayer.OnKeyDown (lastPressedKey, shiftDown);
					timeLastPressedKey += new TimeSpan (0, 0, 0, 0, AutoRepeatDelayMillis);
				}
			}

			previousKeybState = keybState;

			String message;
			// Only one queued message is taken per frame, so a burst is shown in turn, each
			// replacing the last.
			if (messagesQ.TryDequeue(out message))
			{
				setStatusMessage(message);
			}
			Boolean dummyBool;
			widgetsLayer.buttonLayerHandleMouse (gameTime, new Point (Mouse.GetState ().X, Mouse.GetState ().Y), out dummyBool);
		}

		public override void enterScreen() {
			// A second subscription without a leaveScreen in between would enqueue every typed
			// character twice.
			game.Window.TextInput += handleTextInput;
			enterScreenTime = null;

			// Force focus
			if ((widgetsLayer.getWidgets() != null) && (widgetsLayer.getWidgets().Length > 0)) {
				// The first widget in the layer's array gets focus, so a subclass sets initial
				// focus by the order it passes to setWidgets.
				Widget firstWidget = widgetsLayer.getWidgets () [0];
				widgetsLayer.FocusedWidget = firstWidget;
			}
		}

		public override void leaveScreen() {
			// An empty error string also clears the status, so no bar shows when the screen is
			// entered again.
			setErrorMessage ("");
			game.Window.TextInput -= handleTextInput;
		}

		/* Text editing */
		private void handleTextInput(object sender, TextInputEventArgs e) {
			charInputQueue.Enqueue (e.Character);
		}
			
	}
}
