/*
 * Shows the desktops the manager returned for this terminal or user, sorted by name in a list.
 * Picking one, either by activating a list entry, pressing Connect, or automatically when exactly
 * one exists, asks the manager for that desktop's connection data on a worker thread. The worker
 * leaves the reply in desktopDataResponse. Update turns an OK spice reply into
 * SpiceConnectionParameters and security settings on the game, then switches to the guest
 * connecting screen. The Connect button's enabled state serves as the busy flag for the whole
 * flow. setDesktopList must run before enterScreen, which reads desktops.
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
	class DesktopSelectionScreen : FormScreen
	{
		
		/// <summary>
		/// Overwritten by each request; no earlier thread is awaited.
		/// </summary>
		Thread       flexManagerConnectionThread;
		/// <summary>
		/// Sorted by name; setDesktopList swaps a null list for an empty array, so Length is safe
		/// to read.
		/// </summary>
		Desktop[]    desktops;

		/// <summary>
		/// Captured when the request starts and used as the window title only after a successful
		/// reply.
		/// </summary>
		string       selectedDesktopDescription = "";

		/// <summary>
		/// Written by the worker thread, then read and cleared by Update; a non-null value means a
		/// reply is waiting.
		/// </summary>
		protected DesktopDataResponse    desktopDataResponse;

		/// <summary>
		/// Background for the right-hand list area; Draw right-aligns it to the screen width.
		/// </summary>
		Texture2D bgDesktops;
		
		public DesktopSelectionScreen(monoRensaRiaClient pGame, BaseDesignType b) : base(pGame, b) {
		    
		    // The list is widget index 0 and the Connect button is index 1; every lookup below
		    // uses these indices.
		    SelectList selectList = new SelectList(widgetsLayer);
		    selectList.rectangle = new Rectangle(547, 130, 253, 358);
		    selectList.transparentBackground = true;
		    // Activating an entry goes through the same path as Connect, including its busy check.
		    selectList.ActionHandler = ((SelectList list) => RequestDesktopData());

		    Button connectButton = new Button(widgetsLayer);
		    connectButton.rectangle = new Rectangle(530, 488, 282, 63);
		    connectButton.ClickHandler = ((Button button) => RequestDesktopData());
		    
		    Widget[] widgets = {selectList, connectButton};
		    widgetsLayer.setWidgets(widgets);
		    
		}
		
		/// <summary>
		/// Reads the selection on the game thread, posts a request, and leaves the reply for
		/// Update; it returns early while Connect is disabled.
		/// </summary>
		private void RequestDesktopData() {
				// The connect button stays disabled while a request is pending (and when there is
				// no desktop): activating a list entry starts no second one.
				if (!((Button)widgetsLayer.getWidgets()[1]).isEnabled)
					return;
				// Read here, on the UI thread, so the id and the name used for the window title
				// are those of the one desktop that was selected.
				string desktopId = this.getSelectedDesktopId();
				// Kept in a field because Update applies it later, on another frame.
				selectedDesktopDescription = this.getSelectedDesktopName();
				// The closure captures desktopId by value, so a selection change during the
				// request does not alter what is sent.
				ThreadStart threadStart = delegate
				{
					try
					{
						FlexManager flexManager = new FlexManager(Global.GetManagerName(), Global.GetManagerPort(), Global.GetUseWebProxy(),
							Global.GetProxyName(), Global.GetProxyPort(), Global.GetProxyUser(), Global.GetProxyPass(), Program.log);
						DesktopDataRequest rq = new DesktopDataRequest();
						rq.hwaddress          = Global.GetPhysicalID();
						rq.username           = game.UserName;
						rq.password           = game.UserPassword;
						rq.desktop            = desktopId;
						DesktopDataResponse response = flexManager.getDesktopData(rq,this);
						desktopDataResponse = response;
					}catch(Exception e) {
						Program.log.WarnFormat("DesktopSelectionScreen.RequestDesktopData Error: {0}", e.Message);
						Program.log.WarnFormat("Exception dump:\n{0}", e);
						DesktopDataResponse response = new DesktopDataResponse();
						response.status      = Resources.Strings.Error;
						// "Error" is not "OK", so Update takes the error branch and shows this
						// message.
						response.message     = Resources.Strings.Error_connecting_server+ e.Message;
						this.desktopDataResponse = response;
					}
				};
				
				// Disabling Connect before the thread starts blocks a second request from a quick
				// double activation.
				disableButtons();
				setStatusMessage(Resources.Strings.msg_getting_desktop_data);
				
				flexManagerConnectionThread = new Thread(threadStart);
				flexManagerConnectionThread.IsBackground = true;
				flexManagerConnectionThread.Name = "flexManagerConnectionDesktopSelectionThread";
				flexManagerConnectionThread.Start();	
		}
		
		
		public override void LoadContent(ContentManager Content) {
			base.LoadContent(Content);
			
			// Index 1 is Connect; its label comes from resources and is drawn over a plain
			// texture.
			Button temp1 = (Button)widgetsLayer.getWidgets()[1];
			temp1.Texture = Content.Load<Texture2D>("images/button-notext");
			temp1.setText(Resources.Strings.connect);
			temp1.CenterText(); //force text centering
			bgDesktops    = Content.Load<Texture2D>("images/bg-desktops");
			
		}
		
		
		public override void Update(GameTime gameTime) {
			
			if (desktopDataResponse != null) {
				
				// Only the exact status "OK" counts as success.
				if ("OK".Equals(desktopDataResponse.status)) {
					
					setErrorMessage(null);
					
					if ("spice".Equals(desktopDataResponse.presentation_proto)) {
						
						SpiceConnectionParameters spiceConnectionParameters = new SpiceConnectionParameters();
						// The port arrives as a number and is stored as text, the form
						// SpiceConnectionParameters holds.
						spiceConnectionParameters.host				= desktopDataResponse.spice_address;
						spiceConnectionParameters.port				= desktopDataResponse.spice_port.ToString();
						spiceConnectionParameters.pw				= desktopDataResponse.spice_password;

						// new parameters (v2.2.6)
						if (desktopDataResponse.use_ws.HasValue) {
								// ignoring manual configuration (this), flexmanager has precedence (!)
						 		// let's overwite manual config (this) with FM one
								Program.log.InfoFormat("FlexManager supports autodetect ws (use_ws={0}). Ignoring manual configuration",
								 desktopDataResponse.use_ws.Value);
								// A manager-sent use_ws overrides the local setting. False leaves
								// ws unset even when local config enables WebSocket, and true sets
								// ws to the manager port text, for example 443 becomes "443".
								if(desktopDataResponse.use_ws.Value) {
									spiceConnectionParameters.ws = Global.GetManagerPort().ToString();
								}
						} else {
							// FM does not tell us if guest is a new one or not, let's use manual config
							if (Global.GetIsWebSocket())
							{
								// Fallback when the manager does not say: the local WebSocket
								// option decides, using the manager port.
								spiceConnectionParameters.ws = Global.GetManagerPort().ToString();
							}
						}
					
						Program.log.InfoFormat("Connection to guest: host {0}, port: {1}, ws_port: {2}",
						 spiceConnectionParameters.host,spiceConnectionParameters.port, spiceConnectionParameters.ws);
					
						// The parameters are handed to the game before the screen change, so the
						// connecting screen has them when it starts.
						game.configureGuestConnection(spiceConnectionParameters);
						game.configureSecurityGuestConnection(new DesktopSecurityConfiguration(desktopDataResponse));
						game.goToScreenState(monoRensaRiaClient.ScreenState.connectingGuest);

						// An empty or missing name keeps the current window title.
						if (! String.IsNullOrEmpty(selectedDesktopDescription)) {
							game.WindowTitle = selectedDesktopDescription;
						}
							
						
					} else {
						// Any protocol other than "spice" is rejected, and the message names the
						// protocol.
						setErrorMessage(Resources.Strings.err_unknown_desktop_protocol + " " + desktopDataResponse.presentation_proto);
					}
					
				} else { //error
					setErrorMessage(desktopDataResponse.message);
				}
				
				// Runs on every outcome, so Connect is usable again after an error.
				enableButtons();
				// Cleared so the reply is handled only once.
				desktopDataResponse = null;
			}
			
			
			base.Update(gameTime);
		}
		
		
		public override void Draw(SpriteBatch pSpriteBatch, GameTime gameTime) {
			
			DrawBackground(pSpriteBatch, gameTime);
			
			// right desktop bg
            pSpriteBatch.Draw(bgDesktops, new Vector2(WIDTH-bgDesktops.Width,0), Color.White);

            //title text
			string strChoose = Resources.Strings.ChooseDesktop;
			Vector2 vChoose = monoRensaRiaClient.FontInput.MeasureString(strChoose);
			// Centres the title on x = 666.5. Example: a 133 px wide string gives 800-(267+133)/2
			// = 600, so the text spans 600..733.
			pSpriteBatch.DrawString(monoRensaRiaClient.FontInput, strChoose, new Vector2(800-(267+vChoose.X)/2 ,68), darkTextColor);
			
			base.Draw(pSpriteBatch, gameTime);
		}
		
		
		public override void enterScreen() {
			base.enterScreen();
			
			// With zero desktops, the message differs by mode: the terminal ID when there is no
			// authentication, otherwise the user name.
			if (desktops.Length < 1) {
		        // screen sin permiso para ver ningún escritorio. Mostrarlo
				if(game.AuthMode ==  authenticationType.none)
					setErrorMessage(Resources.Strings.err_Zero_desktops_terminal + " \"" + Global.GetPhysicalID() + "\". " + Resources.Strings.msg_contact_admin);
				else
					setErrorMessage("Cero escritorios asociados a su usuario \"" + game.UserName + "\"");
				// Connect stays disabled, so neither the button nor the list can start a request
				// with no desktop.
				disableButtons();
				return;
			}
			else if (desktops.Length == 1) {
				//only one desktop. Connect without asking to user
				RequestDesktopData();
			}
		}
		
	

		public override void leaveScreen() {
			base.leaveScreen();
		}
		
		/// <summary>
		/// The non-null array is stored and then sorted in place, so desktops and the list values
		/// share the sorted order. The caller's array is reordered too.
		/// </summary>
		public void setDesktopList(Desktop[] d) {
			if (d != null) {
				this.desktops = d;
				Array.Sort(d, (Desktop d1, Desktop d2) => {
					// Uses string.CompareTo, a culture-aware comparison of the names.
					return d1.name.CompareTo(d2.name);
				});
			} else {
				d = new Desktop[0];
				this.desktops = d;
			}
			((SelectList)widgetsLayer.getWidgets()[0]).setValues(d);
		}
		
		public string getSelectedDesktopId() {
			// The list was filled from Desktop objects, so the selected cell's id is the desktop
			// id sent to the manager.
			return ((SelectList)widgetsLayer.getWidgets()[0]).GetSelectedCell().id;
		}

		public string getSelectedDesktopName() {
			return ((SelectList)widgetsLayer.getWidgets()[0]).GetSelectedCell().name;
		}
		
		/// <summary>
		/// Connect is the only button on this screen that enableButtons and disableButtons toggle.
		/// </summary>
		private void enableButtons() {
		    ((Button)widgetsLayer.getWidgets()[1]).isEnabled = true;
		}
		
		private void disableButtons() {
		    ((Button)widgetsLayer.getWidgets()[1]).isEnabled = false;
		}	
		
	}
}
