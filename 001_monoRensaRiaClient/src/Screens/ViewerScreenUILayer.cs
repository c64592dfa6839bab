/*
 * Builds, lays out and draws the overlay menu shown over the remote viewer. It has a collapsed
 * menu tab, top-right exit/fullscreen/minimize buttons, a grid of buttons that send key presses to
 * the guest, optional printer-sharing, USB-redirection and file-upload sections, help text and a
 * bottom status line. Initialize creates the widgets and LoadContent then gives them textures.
 * Resize or setActivatedMenu lay them out through positionWidgets, which reads texture sizes and
 * so needs LoadContent to have run first. When the menu is activated, printer and USB lists are
 * pulled from SpiceGlue and one button is built per entry, and RefreshAllButtons hands the
 * combined set to the shared WidgetsLayer, which takes mouse input and draws the buttons each
 * frame. While the menu is off, only the menu tab is registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

using monoRensaRiaClient.gui;

namespace monoRensaRiaClient.Screens
{
	/// <summary>
	/// Owns every overlay widget through one WidgetsLayer. The arrays printerButtons and
	/// usbRedirButtons are replaced wholesale on each refresh, and their buttons only become
	/// clickable once RefreshAllButtons registers them.
	/// </summary>
	internal class ViewerScreenUILayer
	{
		/// <summary>
		/// Public and static; shared by the two bottom-line strings drawn in Draw.
		/// </summary>
		public static readonly Color BottomLineFontColor = new Color (188, 188, 188);


		/// <summary>
		/// Row height of the top-right buttons and of each row in the key-press grid.
		/// positionWidgets steps rows by this value, using a fixed 110-pixel column pitch.
		/// </summary>
		private const int BUTTON_HEIGHT = 41;
		private const int CHECK_IMAGE_WIDTH = 18;
		private const int CHECK_IMAGE_HEIGHT = 18;
		/// <summary>
		/// Row height used to step printer button rows and the gap placed before the printer
		/// section. The 300 width matches the hard-coded column pitch in positionWidgets.
		/// </summary>
		private const int PRINTER_BUTTON_HEIGHT = 23;
		private const int PRINTER_BUTTON_WIDTH = 300;
		private const int USB_BUTTON_HEIGHT = 23;
		private const int USB_BUTTON_WIDTH = 300;
		private const int H_MARGIN = 17;
		/// <summary>
		/// Extra horizontal shift applied to the upload button caption after it is centered in
		/// LoadContent.
		/// </summary>
		private const int W_ICON_OFFSET = 12;
		/// <summary>
		/// Inset from the window edges for bottom-line text. It is also the left offset of printer
		/// and USB captions, so they clear the 18-pixel check image.
		/// </summary>
		private const int BOTTOM_LINE_TEXT_MARGIN = 24;

		private Button showMenuButton;
		private Button[] menuEntries;
		private Button uploadFileButton;
		private Label printerMessage;
		/// <summary>
		/// Start as empty arrays so positionWidgets and RefreshAllButtons can run before any
		/// printer or USB data is loaded.
		/// </summary>
		private Button[] printerButtons = new Button[0];
		private Label usbRedirMessage;
		private Button[] usbRedirButtons = new Button[0];
		
		private Label titleLabel;
		private Label fileUploadMessage;
		
		private Vector2 FlexLogoPos = new Vector2(10, 10);
		private	Vector2 printerIconPos = new Vector2(10, 10);
		/// <summary>
		/// Separator lines start at X = H_MARGIN with height 2. positionWidgets rewrites only Y and
		/// width, and the width becomes ScreenWidth minus twice the margin.
		/// </summary>
		private Rectangle printerLineRectangle = new Rectangle(H_MARGIN, 10, 10, 2);
		private Vector2 usbRedirIconPos = new Vector2(10, 10);
		private Rectangle usbRedirLineRectangle = new Rectangle(H_MARGIN, 10, 10, 2);
		private Vector2 fileIconPos = new Vector2(10, 10);
		private Rectangle fileLineRectangle = new Rectangle(H_MARGIN, 10, 10, 2);
		
		private ViewerScreen theScreen;
		private string windowTitle;
		/// <summary>
		/// Names of printers currently shared. updateFMPUIData rebuilds it, and the printer click
		/// handlers keep it in step, choosing share or unshare by membership.
		/// </summary>
		private HashSet<string> sharedPrinters = new HashSet<string>();
		private WidgetsLayer widgetsLayer;
		private monoRensaRiaClient game;
		
		/// <summary>
		/// Chooses which texture and handler menuEntries[1] carries, and whether Draw shows the
		/// title label.
		/// </summary>
		protected bool fullScreenMode;
		private Texture2D enterFullScreenButtonTexture;
		private Texture2D leaveFullScreenButtonTexture;
		private Texture2D buttonCheckedTexture;
		private Texture2D buttonNotCheckedTexture;
		
		private Texture2D FlexLogo;
		private Texture2D printerIcon;
		private Texture2D separatorLineIcon;
		private Texture2D usbRedirIcon;
		private Texture2D fileIcon;
		private Label ht1;
		private Label ht2;
		private Label ht3;
		private Label ht4;
		private Label ht5;
		
		/// <summary>
		/// True while the overlay menu is shown. It is set through setActivatedMenu, which also
		/// swaps the registered widgets, so assigning the field directly skips that work.
		/// </summary>
		public bool activatedMenu;
		public bool showFMPInterface;
		public bool showUSBRedirInterface;
		private bool showPowerEventsInterface;
		private Color HelpTextColor = Color.White;
		

		/// <summary>
		/// Client area size in pixels, zero until Resize is first called; every layout position
		/// derives from these.
		/// </summary>
		int ScreenWidth, ScreenHeight;

		public void setShowPowerEventsInterface(bool b)
		{
			this.showPowerEventsInterface = b;
		}

		/// <summary>
		/// Swaps the texture and click handler of menuEntries[1] so the same button enters or
		/// leaves full screen. It needs Initialize and LoadContent to have run, since it indexes
		/// menuEntries and uses the loaded textures. Both handlers also return the game to the main
		/// screen state.
		/// </summary>
		public void setFullScreenState(bool fullscreen)
		{
			fullScreenMode = fullscreen;
			if (fullscreen) {
				menuEntries [1].Texture = leaveFullScreenButtonTexture;
				menuEntries [1].ClickHandler = delegate(Button b) {
					Program.log.Debug ("LeaveFullscreen pressed.");
					theScreen.mainScreenRequestEndFullScreen ();
					game.goToScreenState (monoRensaRiaClient.ScreenState.main);
				};
			} else {
				menuEntries [1].Texture = enterFullScreenButtonTexture;
				menuEntries [1].ClickHandler = delegate(Button b) {
					Program.log.Debug ("EnterFullscreen pressed.");
					theScreen.mainScreenRequestFullScreen ();
					game.goToScreenState (monoRensaRiaClient.ScreenState.main);
				};
			}
		}

		/// <summary>
		/// Loads textures into widgets created by Initialize, so it must run after Initialize. The
		/// upload button and file icon are loaded only when the file-upload service is enabled, the
		/// same guard under which Initialize created that button.
		/// </summary>
		public void LoadContent (ContentManager Content)
		{
			FlexLogo = Content.Load<Texture2D> ("images/logo-rensaria-white");

			showMenuButton.Texture = Content.Load<Texture2D> ("images/button-menu");

			menuEntries [0].Texture = Content.Load<Texture2D> ("images/button-exit");
			enterFullScreenButtonTexture = Content.Load<Texture2D> ("images/button-fullscreen");
			leaveFullScreenButtonTexture = Content.Load<Texture2D> ("images/button-leave-fullscreen");
			buttonCheckedTexture = Content.Load<Texture2D> ("images/button-check");
			buttonNotCheckedTexture = Content.Load<Texture2D> ("images/button-bg-check");
			printerIcon = Content.Load<Texture2D> ("images/icon-printer");
			usbRedirIcon = Content.Load<Texture2D> ("images/icon-usb");
			separatorLineIcon = Content.Load<Texture2D> ("images/icon-horizontal-line");

			if (PluggableFileUpload.useFileUploadService) {
				fileIcon = Content.Load<Texture2D> ("images/icon-file");
				uploadFileButton.Texture = Content.Load<Texture2D> ("images/button-upload-file-notext");
				uploadFileButton.setTextFont (monoRensaRiaClient.FontButtonSmall);
				uploadFileButton.setText (Resources.Strings.Upload_file);
				uploadFileButton.CenterText ();
				uploadFileButton.relativeTextPosition.X += W_ICON_OFFSET;
				uploadFileButton.applyTextFocusedEffect = true;
			}
			// Starts menuEntries[1] in the enter-fullscreen look; setFullScreenState switches it
			// later.
			menuEntries [1].Texture = enterFullScreenButtonTexture;
			menuEntries [2].Texture = Content.Load<Texture2D> ("images/button-minimize");
			menuEntries [3].Texture = Content.Load<Texture2D> ("images/osx/button-send-esc");
			menuEntries [4].Texture = Content.Load<Texture2D> ("images/button-send-tab");
			menuEntries [5].Texture = Content.Load<Texture2D> ("images/osx/button-send-q");
			menuEntries [6].Texture = Content.Load<Texture2D> ("images/osx/button-send-f9");
			menuEntries [7].Texture = Content.Load<Texture2D> ("images/osx/button-send-f10");
			menuEntries [8].Texture = Content.Load<Texture2D> ("images/osx/button-send-f11");
			menuEntries [9].Texture = Content.Load<Texture2D> ("images/osx/button-send-f12");
		}

		/// <summary>
		/// Creates all widgets on a new WidgetsLayer and wires their click handlers. Positions are
		/// provisional, since ScreenWidth may still be zero here, and positionWidgets later
		/// rewrites them.
		/// </summary>
		public void Initialize (monoRensaRiaClient pGame, ViewerScreen pScreen)
		{
			game = pGame;
			theScreen = pScreen;

			widgetsLayer = new WidgetsLayer (game);

			showMenuButton = new Button (widgetsLayer);
			// The tab sits mostly above the window: Y = -21 with height 33 leaves 12 pixels
			// visible.
			showMenuButton.rectangle = new Rectangle (100, -21, 33, 33);
			showMenuButton.InitialY = -21;
			showMenuButton.YHoverDisplacement = 20;
			showMenuButton.ClickHandler = delegate(Button b) {
				game.goToScreenState(monoRensaRiaClient.ScreenState.menuOnMain);
			};

			titleLabel = new Label (widgetsLayer);
			// A title passed to SetTitle before this point is applied here; later titles go
			// straight to the label.
			if (!string.IsNullOrEmpty (windowTitle)) {
				titleLabel.text = windowTitle;
			}

			// The order matters: 0 is exit, 1 the fullscreen toggle and 2 minimize, all placed
			// top-right. Entries 3 to 9 form the key-press grid, which positionWidgets lays out
			// starting from index 3.
			menuEntries = new Button[10];

			Button newItem;
			newItem = new Button (widgetsLayer);
			menuEntries [0] = newItem;
				
			// Buttons 0 to 2 are 42 wide and placed right to left with a 6-pixel right margin; at
			// width 1024 their X values are 976, 934 and 892.
			newItem.rectangle = new Rectangle (ScreenWidth - 42 - 6, 0, 42, BUTTON_HEIGHT);
			newItem.ClickHandler = delegate(Button b) {
				theScreen.requestCloseConnection ();
			};

			newItem = new Button (widgetsLayer);
			menuEntries [1] = newItem;
			newItem.rectangle = new Rectangle (ScreenWidth - 84 - 6, 0, 42, BUTTON_HEIGHT);
			newItem.ClickHandler = delegate(Button b) {
				Program.log.Debug ("FullScreen pressed.");
				theScreen.mainScreenRequestFullScreen ();
				game.goToScreenState(monoRensaRiaClient.ScreenState.main);
			};

			newItem = new Button (widgetsLayer);
			menuEntries [2] = newItem;
			newItem.rectangle = new Rectangle (ScreenWidth - 126 - 6, 0, 42, BUTTON_HEIGHT);
			newItem.ClickHandler = delegate(Button b) {
				Program.log.Debug ("Minimize pressed.");
				theScreen.mainScreenRequestMinimizeScreen();
				game.goToScreenState(monoRensaRiaClient.ScreenState.main);
			};

			newItem = new Button (widgetsLayer);
			menuEntries [3] = newItem;
			// Grid buttons share this placeholder rectangle until positionWidgets assigns their
			// column and row.
			newItem.rectangle = new Rectangle (200, 0, 110, BUTTON_HEIGHT);
			newItem.ClickHandler = delegate(Button b) {
				Viewer.KeyBoardDevice.sendKeyPresses (Viewer.KeyBoardDevice.ESC);
				game.goToScreenState(monoRensaRiaClient.ScreenState.main);
			};

			newItem = new Button (widgetsLayer);
			menuEntries [4] = newItem;
			newItem.rectangle = new Rectangle (200, 0, 110, BUTTON_HEIGHT);
			newItem.ClickHandler = delegate(Button b) {
				Viewer.KeyBoardDevice.sendKeyPresses (Viewer.KeyBoardDevice.TAB);
				game.goToScreenState(monoRensaRiaClient.ScreenState.main);
			};

			newItem = new Button (widgetsLayer);
			menuEntries [5] = newItem;
			newItem.rectangle = new Rectangle (200, 0, 110, BUTTON_HEIGHT);
			newItem.ClickHandler = delegate(Button b) {
				Viewer.KeyBoardDevice.sendKeyPresses (Viewer.KeyBoardDevice.Q);
				game.goToScreenState(monoRensaRiaClient.ScreenState.main);
			};

			newItem = new Button (widgetsLayer);
			menuEntries [6] = newItem;
			newItem.rectangle = new Rectangle (200, 0, 110, BUTTON_HEIGHT);
			newItem.ClickHandler = delegate(Button b) {
				Viewer.KeyBoardDevice.sendKeyPresses (Viewer.KeyBoardDevice.F9);
				game.goToScreenState(monoRensaRiaClient.ScreenState.main);
			};

			newItem = new Button (widgetsLayer);
			menuEntries [7] = newItem;
			newItem.rectangle = new Rectangle (200, 0, 110, BUTTON_HEIGHT);
			newItem.ClickHandler = delegate(Button b) {
				Viewer.KeyBoardDevice.sendKeyPresses (Viewer.KeyBoardDevice.F10);
				game.goToScreenState(monoRensaRiaClient.ScreenState.main);
			};

			newItem = new Button (widgetsLayer);
			menuEntries [8] = newItem;
			newItem.rectangle = new Rectangle (200, 0, 110, BUTTON_HEIGHT);
			newItem.ClickHandler = delegate(Button b) {
				Viewer.KeyBoardDevice.sendKeyPresses (Viewer.KeyBoardDevice.F11);
				game.goToScreenState(monoRensaRiaClient.ScreenState.main);
			};

			newItem = new Button (widgetsLayer);
			menuEntries [9] = newItem;
			newItem.rectangle = new Rectangle (200, 0, 110, BUTTON_HEIGHT);
			newItem.ClickHandler = delegate(Button b) {
				Viewer.KeyBoardDevice.sendKeyPresses (Viewer.KeyBoardDevice.F12);
				game.goToScreenState(monoRensaRiaClient.ScreenState.main);
			};
			
			printerMessage = new Label (widgetsLayer);
			usbRedirMessage = new Label (widgetsLayer);
			fileUploadMessage = new Label (widgetsLayer);

			if (PluggableFileUpload.useFileUploadService) {
				uploadFileButton = new Button (widgetsLayer);
				
				uploadFileButton.rectangle = new Rectangle (10, 10, 110, BUTTON_HEIGHT);
				
				// Exceptions from opening the file chooser are logged rather than propagated into
				// the input loop.
				uploadFileButton.ClickHandler = delegate(Button b) {
					try {
						PluggableFileUpload.uploadService.SelectFileToUpload ();
					} catch (Exception ex) {
						Program.log.Error ("FUPL: There was an error when trying to select a file for uploadService.", ex);
					}
				};
			}

			ht1 = new Label (widgetsLayer);
			ht1.text = Resources.Strings.uihelp_return_to_desktop;
			ht2 = new Label (widgetsLayer);
			ht2.text = Resources.Strings.uihelp_ShiftF8;
			ht3 = new Label (widgetsLayer);
			ht3.text = Resources.Strings.uihelp_ShiftF9;
			ht4 = new Label (widgetsLayer);
			ht4.text = Resources.Strings.uihelp_ShiftF10;
			ht5 = new Label (widgetsLayer);
			ht5.text = Resources.Strings.uihelp_KeyPresses;
		}

		/// <summary>
		/// Passes the cursor to the widget layer, which hit-tests the registered widgets; the
		/// return value and mouseExitEvent come straight from it.
		/// </summary>
		public bool UpdateMouseInput (GameTime gameTime, Point shownCursorPosition, out bool mouseExitEvent)
		{
			return widgetsLayer.buttonLayerHandleMouse(gameTime, shownCursorPosition, out mouseExitEvent);
		}
		
		/// <summary>
		/// Polled each frame. It checks for USB list changes only while the menu is shown. Only
		/// when buttons were rebuilt does it lay out and re-register widgets, and it then returns
		/// true so the caller knows the UI changed.
		/// </summary>
		public bool Update()
		{
			bool changed = false;
			
			// Refresh UI elements that depend on gueast activity.
			if (activatedMenu) {
				changed = updateUsbRedirInfo();
			}
			// refresh UI if changed.
			if (changed) {
				positionWidgets ();
				RefreshAllButtons ();
			}
			return changed;
		}

		/// <summary>
		/// Menu-only elements are drawn first so the widget layer's buttons land on top. The widget
		/// layer is drawn in both states, which keeps the collapsed menu tab visible when the menu
		/// is off.
		/// </summary>
		public void Draw (SpriteBatch spriteBatch, GameTime gameTime)
		{
			// Draw 2nd layer objects
			if (activatedMenu) {
				spriteBatch.Draw (FlexLogo, FlexLogoPos, Color.White * 0.6f);
				// The title label is drawn only in full screen mode.
				if (fullScreenMode) {
					titleLabel.Draw (spriteBatch, gameTime);
				}
				// Draw bottom line Rensaria version
				string vStr = Resources.Strings.version + " " + Global.GetProgramVersion();
				Vector2 v = monoRensaRiaClient.FontBottomLine.MeasureString(vStr);
				// Right-aligned with a 24-pixel margin: the text ends 24 pixels from the right
				// edge and its box ends 24 pixels above the bottom.
				spriteBatch.DrawString (monoRensaRiaClient.FontBottomLine, vStr,
					new Vector2(ScreenWidth - BOTTOM_LINE_TEXT_MARGIN - v.X, ScreenHeight - v.Y - 24f),
					BottomLineFontColor);

				// Draw bottom line with physical ID and Cursor Mode.
				string bottomLineText;
				// Reports whether the cursor is currently drawn client-side or server-side, as
				// theScreen.ClientModeCursor says.
				bottomLineText = "ID: " + Global.GetPhysicalID() + " - mouse mode:" + (theScreen.ClientModeCursor ? " client "
				                                                : " server ");
				Vector2 s = monoRensaRiaClient.FontBottomLine.MeasureString(bottomLineText);
				spriteBatch.DrawString(monoRensaRiaClient.FontBottomLine, bottomLineText,
					new Vector2(BOTTOM_LINE_TEXT_MARGIN, ScreenHeight - BOTTOM_LINE_TEXT_MARGIN - s.Y),
					BottomLineFontColor);

				if (showFMPInterface) {
					spriteBatch.Draw(printerIcon, printerIconPos, Color.White);
					spriteBatch.Draw(separatorLineIcon, printerLineRectangle, Color.White);
					printerMessage.Draw (spriteBatch, gameTime);
				}

				if (showUSBRedirInterface) {
					spriteBatch.Draw(usbRedirIcon, usbRedirIconPos, Color.White);
					spriteBatch.Draw(separatorLineIcon, usbRedirLineRectangle, Color.White);
					usbRedirMessage.Draw (spriteBatch, gameTime);
				}

				// The file section follows the service flag alone, while the printer and USB
				// sections follow their show flags.
				if (PluggableFileUpload.useFileUploadService) {
					spriteBatch.Draw (fileIcon, fileIconPos, Color.White);
					spriteBatch.Draw (separatorLineIcon, fileLineRectangle, Color.White);
					fileUploadMessage.Draw (spriteBatch, gameTime);
				}

				// Draw HelpText and Keyboard combos (the ones that do not appeaar in the menu as buttons) 
				if (ht1.rectangle.Y + ht1.rectangle.Height < ScreenHeight - BOTTOM_LINE_TEXT_MARGIN)
					ht1.Draw (spriteBatch, gameTime);
				// As with ht1, each help line is drawn only when its bottom edge stays above the
				// bottom-line margin, so on short windows the lower lines drop out first.
				if (ht2.rectangle.Y + ht2.rectangle.Height < ScreenHeight - BOTTOM_LINE_TEXT_MARGIN)
					ht2.Draw (spriteBatch, gameTime);
				if (ht3.rectangle.Y + ht3.rectangle.Height < ScreenHeight - BOTTOM_LINE_TEXT_MARGIN)
					ht3.Draw (spriteBatch, gameTime);
				if (ht4.rectangle.Y + ht4.rectangle.Height < ScreenHeight - BOTTOM_LINE_TEXT_MARGIN)
					ht4.Draw (spriteBatch, gameTime);
				if (ht5.rectangle.Y + ht5.rectangle.Height < ScreenHeight - BOTTOM_LINE_TEXT_MARGIN)
					ht5.Draw (spriteBatch, gameTime);
			}

			// Draw buttons.
			widgetsLayer.Draw (spriteBatch, gameTime);
		}
		
		/**
		 * Update printer list and configure buttons to represent each printer.
		 */
		private void updateFMPUIData()
		{
			// Clears the message, then rebuilds the list and shared set from the native printer
			// iterator. SpiceGlibGlueGetLocalPrinterList starts the enumeration, and
			// getNextLocalPrinter is called until it returns an empty name, which ends the loop.
			printerMessage.text = "";

			List<string> printerList = new List<string> ();

			sharedPrinters = new HashSet<string> ();

			SpiceGlue.SpiceGlibGlueGetLocalPrinterList ();
			bool previousExists = true;
			do {
				string printerName="";
				int shared;
				SpiceGlue.getNextLocalPrinter (out printerName, out shared);
				previousExists = !String.IsNullOrEmpty (printerName);
				if (previousExists) {
					printerList.Add (printerName);
					// A positive shared flag marks the printer as already shared, so its button
					// starts checked.
					if (shared > 0) {
						sharedPrinters.Add (printerName);
					}
				}
			} while (previousExists);

			if (printerList.Count == 0) {
				printerMessage.text = Resources.Strings.msg_No_printer;
			}

			// Sorting by name keeps the button order the same across refreshes. Each button's text
			// is drawn at BOTTOM_LINE_TEXT_MARGIN so it clears the 18x18 check image at the left.
			printerList.Sort ();
			printerButtons = new Button[printerList.Count];

			int n = 0;
			foreach (string printerName in printerList) {
				{
					Program.log.DebugFormat ("FMP: {0} button added", printerName);
					
					Button newItem;
					newItem = new Button (widgetsLayer);  
					printerButtons [n] = newItem;
					newItem.rectangle = new Rectangle (10, 10, PRINTER_BUTTON_WIDTH, PRINTER_BUTTON_HEIGHT);
					newItem.relativeTextureRectangle = new Rectangle (0, 0, 18, 18);
					if (sharedPrinters.Contains (printerName)) {
						newItem.Texture = buttonCheckedTexture;
					} else {
						newItem.Texture = buttonNotCheckedTexture;
					}
				
					// Toggles sharing by membership in sharedPrinters. The texture and the set
					// change only when the Global request returns a positive value, so a failed
					// request leaves the button as it was. printerName and newItem are
					// per-iteration, so each handler acts on its own printer.
					newItem.ClickHandler = delegate(Button b) {
						Program.log.DebugFormat ("FMP: {0} button clicked.", printerName);
						if (sharedPrinters.Contains (printerName)) {
							if (Global.requestUnsharePrinter (printerName) > 0) {
								newItem.Texture = buttonNotCheckedTexture;
								sharedPrinters.Remove (printerName);
							}
						}
						else 
						{
							if (Global.requestSharePrinter (printerName) > 0) {
								newItem.Texture = buttonCheckedTexture;
								sharedPrinters.Add (printerName);
							}
						}
					};
					newItem.relativeTextPosition = new Point (BOTTOM_LINE_TEXT_MARGIN, 0);
					newItem.setTextFont (monoRensaRiaClient.FontBottomLine);
					newItem.setText (printerName);
					newItem.applyTextFocusedEffect = true;
					n++;
				}
			}
			
		}

		/**
		 * Update USB Device list and placing filters.
		 * Returns true if new buttons are created or old ones are deleted -> widgets need to be repositioned.
		 **/
		private bool updateUsbRedirInfo()
		{
			// Check messages from server about usb redirection
			bool buttonsChanged = false;
			// Returns true only when the device list was rebuilt, which Update uses as the cue to
			// relayout. A changed error message is logged but not shown.
			if (showUSBRedirInterface) {
				if (SpiceGlue.IsUsbErrMsgChanged ()) {
					String usbErrMsg;
					SpiceGlue.GetUsbErrMsg (out usbErrMsg);
					Program.log.ErrorFormat ("USB: Error in USB redirection: {0}", usbErrMsg);
				}
				// Check if the device list has been modified. As it neither involves IO nor computing, we will do it
				// on every loop.
				if (SpiceGlue.IsUsbDeviceListChanged ()) {
					Program.log.DebugFormat ("USB: DeviceList changed or never retrieved. Refreshing.");
					
					usbRedirMessage.text = "";
					
					List<SpiceGlue.UsbDeviceInfo> usbDevices = new List<SpiceGlue.UsbDeviceInfo> ();
					
					// Same iteration protocol as printers: GetUsbDeviceList starts it, and
					// GetNextUsbDevice is called until a device with an empty name ends the list.
					SpiceGlue.GetUsbDeviceList ();
					bool previousExists = true;
					do {
						SpiceGlue.UsbDeviceInfo usbDevice;
						SpiceGlue.GetNextUsbDevice (out usbDevice);
						previousExists = !String.IsNullOrEmpty (usbDevice.name);
						if (previousExists) {
							usbDevices.Add (usbDevice);
							Program.log.DebugFormat ("USB device found. Id: {0}, Shared {1}, opPending {2}, enabled: {3}, handler {4}, name: {5} ", usbDevice.id, usbDevice.isShared, usbDevice.isOpPending, usbDevice.isEnabled, usbDevice.devHandler, usbDevice.name);
						}
					} while (previousExists);
					
					if (usbDevices.Count == 0) {
						usbRedirMessage.text = Resources.Strings.msg_No_USB_Device;
					}
					// Sort devices by name to produce consistent placing in consecutive updates.
					usbDevices.Sort(
							delegate(SpiceGlue.UsbDeviceInfo x, SpiceGlue.UsbDeviceInfo y) {
								return x.name.CompareTo(y.name);
							});
					usbRedirButtons = new Button[usbDevices.Count];
					
					int n = 0;
					foreach (SpiceGlue.UsbDeviceInfo usbDevice in usbDevices) {
						{
							// Retain the value of id to use inside the closure
							string usbDeviceId = usbDevice.id;
							
							Program.log.DebugFormat ("USB: {0} button added", usbDevice.name);
							
							Button newItem;
							newItem = new Button (widgetsLayer);  
							// Disabled USB buttons stay visible, so devices that cannot be toggled
							// still appear in the list.
							newItem.isInvisibleWhenDisabled = false;
							usbRedirButtons [n] = newItem;
							newItem.rectangle = new Rectangle (10, 10, USB_BUTTON_WIDTH, USB_BUTTON_HEIGHT);
							newItem.relativeTextureRectangle = new Rectangle (0, 0, 18, 18);
							// A device can be clicked only if it is enabled and not mid-operation,
							// but a shared device is re-enabled below so it can be unshared.
							newItem.isEnabled = (usbDevice.isEnabled && !usbDevice.isOpPending);
							
							if (usbDevice.isShared) {
								newItem.Texture = buttonCheckedTexture;
								newItem.isEnabled = true;
							} else {
								newItem.Texture = buttonNotCheckedTexture;
							}
							
							// Sharing runs on a background thread, with the button disabled and
							// the device marked pending in the meantime, so the frame loop does
							// not wait; this handler does not set the checked texture. Unsharing
							// runs inline and resets the texture and isShared at once.
							newItem.ClickHandler = delegate(Button b) {
								Program.log.DebugFormat ("USB: {0} button clicked. Id {1}", usbDevice.name, usbDeviceId);
								if (!usbDevice.isShared) {
									newItem.isEnabled = false;
									usbDevice.isOpPending = true;
									Thread thread = new Thread(delegate() {
										try {
											// Background threads do not keep the process alive at
											// exit.
											Thread.CurrentThread.IsBackground = true;
											Program.log.DebugFormat ("USB: sharing id: {0} , handler: {1}", usbDeviceId, usbDevice.devHandler);
											SpiceGlue.ShareUsbDevice (usbDevice.devHandler);
										} catch(Exception ex) {
											Program.log.WarnFormat ("ShareUsb() Error: {0}", ex.Message);
											Program.log.WarnFormat ("Exception dump:\n{0}", ex);
										}
									});
									thread.Start ();
								} else {
									newItem.Texture = buttonNotCheckedTexture;
									Program.log.DebugFormat ("USB: unsharing id: {0} , handler: {1}", usbDeviceId, usbDevice.devHandler);
									SpiceGlue.UnshareUsbDevice (usbDevice.devHandler);
									usbDevice.isShared = false;
								}};
							newItem.relativeTextPosition = new Point (BOTTOM_LINE_TEXT_MARGIN, 0);
							newItem.setTextFont (monoRensaRiaClient.FontBottomLine);
							newItem.setText (usbDevice.name);
							newItem.applyTextFocusedEffect = true;
							n++;
						}
						
					}
					// Set whenever the list is re-read, even if its length is unchanged, since
					// every button object is new and must be re-registered.
					buttonsChanged = true;
				}
			}
			return buttonsChanged;
		}

		/// <summary>
		/// Showing the menu releases the guest-controlled cursor and hiding it restores it; this
		/// happens before the flag changes.
		/// </summary>
		public void setActivatedMenu (bool v)
		{
			// Hide or unhide the cursor on the viewer screen causing the ungrab action.
			// Confining the mouse in the viewer screen while the cursor is shown on client screen will look weird.
			if (v == true) {
				Program.log.DebugFormat ("*** setActivatedMenu show Mouse ");
				theScreen.endGuestControlledCursor();
			} else {
				Program.log.DebugFormat ("*** setActivatedMenu Hide Mouse ");
				theScreen.startGuestControlledCursor();
			}

			activatedMenu = v;
			if (activatedMenu) {
				if (showFMPInterface) {
					// Without a connected agent, the printer buttons are dropped and a message is
					// shown instead of querying printers.
					bool fmpAgentActive = (SpiceGlue.SpiceGlibGlueRensaRiaIsAgentConnected () != 0);
					if (!fmpAgentActive) {
						printerButtons = new Button[0];
						printerMessage.text = Resources.Strings.msg_FMP_is_disabled;
					} else {
						updateFMPUIData();
					}
				}
				if (showUSBRedirInterface) {
					updateUsbRedirInfo();
				}
				if (PluggableFileUpload.useFileUploadService) {
					if (!PluggableFileUpload.isUploadFileServiceConnected)
						fileUploadMessage.text = Resources.Strings.err_NO_connection_to_file_upload_service;
					else
						fileUploadMessage.text = "";
				}
				// Layout runs before registration, so the new buttons are registered with their
				// final rectangles.
				positionWidgets ();
				RefreshAllButtons ();
				widgetsLayer.defaultOnMouseDown = true;
			} else {
				// With the menu off only the tab is registered, so printer, USB and menu buttons
				// stop receiving clicks.
				widgetsLayer.setWidgets (new Button[]{	showMenuButton	});
				widgetsLayer.defaultOnMouseDown = false;
			}
		}
		
		/**
		 * Called when OS informs that the window size has changed.
		 * Width and height comprise the client area of the ViewerScreen window in pixels.
		 */
		public void Resize(int winWidth, int winHeight)
		{
			// Stores the new size and lays out again at once. This needs LoadContent to have run,
			// because positionWidgets reads texture sizes.
			ScreenWidth = winWidth;
			ScreenHeight = winHeight;
			positionWidgets();
		}

		/// <summary>
		/// Walks down the screen with a running Y cursor, constYpos. It places the grid, then each
		/// enabled section (gap, icon, separator, optional message, button grid), then centers the
		/// help text in whatever height remains. Sections hidden by their flags take no space.
		/// </summary>
		private void positionWidgets()
		{
			// Position Widgets on screen
			int constYpos = 0;

			// Show/hide menu button
			showMenuButton.rectangle = new Rectangle ((ScreenWidth - 33) / 2, -21, 33, 33);

			// The title sits to the right of the logo, starting H_MARGIN past its right edge and 2
			// pixels above its top.
			titleLabel.rectangle = new Rectangle ((int)FlexLogoPos.X + FlexLogo.Width + H_MARGIN, 
								(int)FlexLogoPos.Y - 2,
								600, FlexLogo.Bounds.Height);


			// Top right Main menu buttons
			menuEntries [0].rectangle.X = ScreenWidth - 42 - 6;
			menuEntries [1].rectangle.X = ScreenWidth - 84 - 6;
			menuEntries [2].rectangle.X = ScreenWidth - 126 - 6;

			// Function Buttons Layout
			int fullColmns = (ScreenWidth - 2 * H_MARGIN) / 110;
			// Column count comes from the width inside both margins at 110 pixels per button, with
			// a minimum of 1; width 400 gives (400 - 34) / 110 = 3 columns.
			fullColmns = fullColmns == 0 ? 1 : fullColmns;

			for (int n = 0; n < menuEntries.Length - 3; n++) { 
				menuEntries [n + 3].rectangle.X = H_MARGIN + (n % fullColmns) * 110;
				// The grid starts one button row below Y 15, so row r sits at 56 + 41r. With 3
				// columns the seven buttons fill rows 0, 0, 0, 1, 1, 1, 2, and constYpos ends at
				// 138 + 41 = 179.
				menuEntries [n + 3].rectangle.Y = 15 + BUTTON_HEIGHT + (n / fullColmns) * BUTTON_HEIGHT;
				constYpos = menuEntries [n + 3].rectangle.Y;
			}
			constYpos += BUTTON_HEIGHT;

			// Printer Layout
			if (showFMPInterface) {
				constYpos += PRINTER_BUTTON_HEIGHT;

				printerIconPos = new Vector2 (H_MARGIN, constYpos);
				constYpos += printerIcon.Height;

				printerLineRectangle.Y = constYpos;
				constYpos += printerLineRectangle.Height;

				// The width is updated only when the window is at least twice the margin wide,
				// which keeps it from going negative.
				if (ScreenWidth >= printerLineRectangle.X * 2) {
					printerLineRectangle.Width = ScreenWidth - printerLineRectangle.X * 2;
				}
				constYpos += 10;
				if (!String.IsNullOrEmpty (printerMessage.text)) {
					// The message height is one line of the help font, measured from a single
					// character.
					printerMessage.rectangle.Height = (int)monoRensaRiaClient.FontHelpText.MeasureString ("H").Y;
					printerMessage.rectangle.X = H_MARGIN;
					printerMessage.rectangle.Y = constYpos;
					constYpos += printerMessage.rectangle.Height;
				}
				// Printer Buttons Layout
				int printerColumns = (ScreenWidth - 2 * H_MARGIN) / 300;
				printerColumns = printerColumns == 0 ? 1 : printerColumns;

				for (int n = 0; n < printerButtons.Length; n++) {
					printerButtons [n].rectangle.X = H_MARGIN + (n % printerColumns) * 300;
					// Printers fill 300-pixel columns row by row. Width 1024 gives (1024 - 34) /
					// 300 = 3 columns, so printer index 4 lands at column 1, row 1.
					printerButtons [n].rectangle.Y = constYpos + (n / printerColumns) * PRINTER_BUTTON_HEIGHT;
				}
				// Reserves (1 + count / columns) rows: 5 printers in 3 columns reserve 2 rows, 46
				// pixels.
				constYpos += (1 + printerButtons.Length / printerColumns) * PRINTER_BUTTON_HEIGHT;
			}

			// UsbRedir Layout
			if (showUSBRedirInterface) {
				constYpos += USB_BUTTON_HEIGHT;

				usbRedirIconPos = new Vector2 (H_MARGIN, constYpos);
				constYpos += usbRedirIcon.Height;

				usbRedirLineRectangle.Y = constYpos;
				constYpos += usbRedirLineRectangle.Height;

				if (ScreenWidth >= printerLineRectangle.X * 2) {
					usbRedirLineRectangle.Width = ScreenWidth - usbRedirLineRectangle.X * 2;
				}
				constYpos += 10;
				if (!String.IsNullOrEmpty (usbRedirMessage.text)) {
					usbRedirMessage.rectangle.Height = (int)monoRensaRiaClient.FontHelpText.MeasureString ("H").Y;
					usbRedirMessage.rectangle.X = H_MARGIN;
					usbRedirMessage.rectangle.Y = constYpos;
					constYpos += usbRedirMessage.rectangle.Height;
				}
				// USBRedir Buttons Layout
				int usbRedirColumns = (ScreenWidth - 2 * H_MARGIN) / 300;
				usbRedirColumns = usbRedirColumns == 0 ? 1 : usbRedirColumns;
				for (int n = 0; n < usbRedirButtons.Length; n++) {
					usbRedirButtons [n].rectangle.X = H_MARGIN + (n % usbRedirColumns) * 300;
					usbRedirButtons [n].rectangle.Y = constYpos + (n / usbRedirColumns) * USB_BUTTON_HEIGHT;
				}
				// Same row reservation as printers, using the USB button height.
				constYpos += (1 + usbRedirButtons.Length / usbRedirColumns) * USB_BUTTON_HEIGHT;
			}

			if (PluggableFileUpload.useFileUploadService) {
				
				constYpos += USB_BUTTON_HEIGHT;
				
				fileIconPos = new Vector2 (H_MARGIN, constYpos);
				constYpos += fileIcon.Height;
				
				fileLineRectangle.Y = constYpos;
				constYpos += fileLineRectangle.Height;
				
				if (ScreenWidth >= printerLineRectangle.X * 2) {
					fileLineRectangle.Width = ScreenWidth - fileLineRectangle.X * 2;
				}
				constYpos += 10;
				if (!String.IsNullOrEmpty (fileUploadMessage.text)) {
					fileUploadMessage.rectangle.Height = (int)monoRensaRiaClient.FontHelpText.MeasureString ("H").Y;
					fileUploadMessage.rectangle.X = H_MARGIN;
					fileUploadMessage.rectangle.Y = constYpos;
					constYpos += fileUploadMessage.rectangle.Height;
				}

				// FileUploader button Layout 
				// Place the upload file button
				if (PluggableFileUpload.isUploadFileServiceConnected) {
					// The upload button is repositioned only when the service is connected, the
					// same condition under which RefreshAllButtons registers it.
					uploadFileButton.rectangle.X = H_MARGIN;
					uploadFileButton.rectangle.Y = constYpos;
				}
			}

			// Height left between the last section and the bottom-line margin; it can be negative
			// on short windows.
			int helpAreaHeight = ScreenHeight - constYpos - BOTTOM_LINE_TEXT_MARGIN;// Bottom line spacing

			// Calculate individual blocks in the helparea.
			
			Vector2 sizeHT1 = monoRensaRiaClient.FontHelpText.MeasureString (ht1.text);
			ht1.rectangle.X = (int)(ScreenWidth - sizeHT1.X) / 2;
			// ht1 starts one and a half lines above the middle of the help area, but never above
			// constYpos. With constYpos 300, a help area of 400 and 20-pixel lines, ht1y = 300 +
			// 200 - 30 = 470.
			int ht1y = constYpos + helpAreaHeight / 2 - (int)(sizeHT1.Y * 1.5);
			if (ht1y < constYpos)
				ht1y = constYpos;
			ht1.rectangle.Y = ht1y;
			
			Vector2 sizeB = monoRensaRiaClient.FontHelpText.MeasureString (ht2.text);
			// Each following line is centered horizontally and stacked below the previous one by a
			// measured line height.
			ht2.rectangle.X = (ScreenWidth - (int)sizeB.X) / 2;
			int ht2y = ht1y + (int)sizeHT1.Y;
			ht2.rectangle.Y = ht2y;
			
			Vector2 sizeAS = monoRensaRiaClient.FontHelpText.MeasureString (ht3.text);
			ht3.rectangle.X = (int)(ScreenWidth - sizeAS.X) / 2;
			int ht3y = ht2y + (int)sizeB.Y;
			ht3.rectangle.Y = ht3y;
			
			Vector2 sizeASe = monoRensaRiaClient.FontHelpText.MeasureString (ht4.text);
			ht4.rectangle.X = (int)(ScreenWidth - sizeASe.X) / 2;
			int ht4y = ht3y + (int)sizeB.Y;
			ht4.rectangle.Y = ht4y;

			Vector2 sizeHT5 = monoRensaRiaClient.FontHelpText.MeasureString (ht5.text);
			ht5.rectangle.X = (int)(ScreenWidth - sizeHT5.X) / 2;
			int ht5y = ht4y + (int)sizeB.Y;
			ht5.rectangle.Y = ht5y;
		}

		/// <summary>
		/// Registers widgets in a fixed order: menu entries, printers, USB devices, then the upload
		/// button last when connected. With 10 entries, 2 printers and 1 device there are 14 slots,
		/// and the upload button is at index 13.
		/// </summary>
		private void RefreshAllButtons()
		{
			int newButtonsLenth = 
				menuEntries.Length + printerButtons.Length + usbRedirButtons.Length + 
				(PluggableFileUpload.isUploadFileServiceConnected? 1 : 0);
			Widget[] newButtons = new Widget[newButtonsLenth];
			menuEntries.CopyTo (newButtons, 0);
			printerButtons.CopyTo (newButtons, menuEntries.Length);
			usbRedirButtons.CopyTo (newButtons, menuEntries.Length + printerButtons.Length);
			if (PluggableFileUpload.isUploadFileServiceConnected) {
				newButtons [newButtonsLenth - 1] = uploadFileButton;
			}
			widgetsLayer.setWidgets (newButtons);
		}

		/// <summary>
		/// Stores the title for Initialize to apply if the label does not exist yet; otherwise it
		/// updates the label directly.
		/// </summary>
		public void SetTitle(string t)
		{
			windowTitle = t;
			if (titleLabel != null) {
				titleLabel.text = t;
			}
		}
	}
}
