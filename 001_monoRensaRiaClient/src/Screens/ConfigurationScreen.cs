/*
 * Builds a settings form where the user edits the manager host and port, toggles WebSocket and
 * web-proxy use, and fills in proxy host, port, user and password. The constructor creates sixteen
 * widgets and stores them in widgetsLayer at the fixed indices given by the Id constants. Every
 * later method reaches a widget by its index and casts it, so the array order and the constants
 * must stay in step. LoadContent assigns the textures, and enterScreen copies the current values
 * from Global into the widgets each time the screen is shown. SaveConfiguration validates the
 * fields, writes them back to Global, saves them to file and moves to the connectingManager state.
 */
using System;
using monoRensaRiaClient.gui;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using System.Net;
using monoRensaRiaClient.Resources;

namespace monoRensaRiaClient.Screens
{
    /// <summary>
    /// The two checkbox states live in isWebSocketChecked and isWebProxyChecked. The buttons only
    /// show them through their textures, so change the flags through the setters.
    /// </summary>
    class ConfigurationScreen : FormScreen
    {
        /// <summary>
        /// Mid grey shared by the field labels here and by the checkbox captions drawn in Draw.
        /// </summary>
        public static readonly Color HelpTextColor = new Color(128, 128, 128);

        private Texture2D inputHostTex;
        private Texture2D inputPortTex;
        private Texture2D configIcon;

        private Texture2D checkOnTex;
        private Texture2D checkOffTex;
        private Texture2D separatorLineTex;

        private bool isWebSocketChecked;
        private bool isWebProxyChecked;

        /// <summary>
        /// Layout grid: Y0 is the top of the first text row, H_L the row height and H_S the gap
        /// between rows. The proxy row sits at 183 + 2*(62+15) = 337, leaving one row free for the
        /// checkboxes. The user row sits at 183 + 3*62 + 2*15 = 399. Labels sit H_TXT2LBL (18)
        /// lower than their fields.
        /// </summary>
        private const int Y0 = 183;
        private const int H_L = 62;
        private const int H_S = 15;
        public const int H_TXT2LBL = 18;
        public const int H_BTN2LBL = 4;
        private const int X0_CHK = 192;
        private const int X0 = 30;
        private const int X1 = 90;
        private const int X2 = 570;
        private const int X9 = 752;
        private const int Y_B = 488;
        /// <summary>
        /// Length of the widget array; each Id below must be unique and less than this.
        /// </summary>
        private const int NumWidgets = 16;
        private const int HostLblId = 0;
        private const int HostTxtId = 1;
        private const int PortLblId = 2;
        private const int PortTxtId = 3;
        private const int WebSocketButtonId = 4;
        private const int WebProxyButtonId = 5;
        private const int ProxyLblId = 6;
        private const int ProxyNameTxtId = 7;
        private const int ProxyPortLblId = 8;
        private const int ProxyPortTxtId = 9;
        private const int ProxyUserLblId = 10;
        private const int ProxyUserTxtId = 11;
        private const int ProxyPassLblId = 12;
        private const int ProxyPassTxtId = 13;
        private const int CancelConfigButtonId = 14;
        private const int SaveCancelButtonId = 15;

        public ConfigurationScreen(monoRensaRiaClient pGame, BaseDesignType b)
            : base(pGame, b)
        {
            // Moves the inherited logo position up by 77 pixels before the form is laid out.
            logoClientPos.Y -= 77;

            var lbHost = new Label(widgetsLayer);
            lbHost.text = Strings.Server;
            lbHost.fontColor = HelpTextColor;
            lbHost.rectangle = new Rectangle(X0, Y0 + H_TXT2LBL, 1, 1);

            var txtHost = new TextEdit(widgetsLayer);
            txtHost.rectangle = new Rectangle(X1, Y0, 423, H_L);
            txtHost.horizMargin = 26;
            txtHost.PlaceHolderText = Strings.Name_or_IP;
            // Fields start empty here; enterScreen fills them from Global each time the screen is
            // entered.
            txtHost.SetText("");
            // Every text field's action runs the same SaveConfiguration as the Save button, so all
            // fields are validated together whichever field triggers it.
            txtHost.ActionHandler = (edit => { SaveConfiguration(); });
            

            Label lbPort = new Label(widgetsLayer);
            lbPort.text = Strings.Port;
            lbPort.fontColor = HelpTextColor;
            lbPort.rectangle = new Rectangle(X2, Y0 + H_TXT2LBL, 1, 1);

            var txtPort = new TextEdit(widgetsLayer);
            // 619 + 133 = 752, so the port field ends at the same right edge as the proxy port and
            // password fields.
            txtPort.rectangle = new Rectangle(619, Y0, 133, H_L);
            txtPort.horizMargin = 26;
            txtPort.PlaceHolderText = Strings.Port.ToLower();
            txtPort.SetText("");
            txtPort.ActionHandler = (edit => { SaveConfiguration(); });

            var btnWebSocket = new Button(widgetsLayer);
            // The checkboxes are 32x32 buttons on the row at y 260, at x 207 and 367. Their
            // captions are not widgets; Draw paints them at x 254 and 414.
            btnWebSocket.rectangle = new Rectangle(X0_CHK + 15, 260, 32, 32);
            // Toggles through the setter so that the texture follows the flag.
            btnWebSocket.ClickHandler = (button => { setWebSocketValue(!isWebSocketChecked); });

            var btnWebProxy = new Button(widgetsLayer);
            btnWebProxy.rectangle = new Rectangle(X0_CHK + 175, 260, 32, 32);
            btnWebProxy.ClickHandler = (button => { setWebProxyValue(!isWebProxyChecked); });

            var lbProxyHost = new Label(widgetsLayer);
            lbProxyHost.text = Strings.Server;
            lbProxyHost.fontColor = HelpTextColor;
            // Proxy label at y 337 + 18 = 355, in the same column as the server label above.
            lbProxyHost.rectangle = new Rectangle(X0, Y0 + 2 * (H_L + H_S) + H_TXT2LBL, 1, 1);

            var txtProxyHost = new TextEdit(widgetsLayer);
            txtProxyHost.rectangle = new Rectangle(X1, Y0 + 2 * (H_L + H_S), 423, H_L);
            txtProxyHost.horizMargin = 26;
            txtProxyHost.PlaceHolderText = Strings.Proxy_name;
            txtProxyHost.SetText("");
            txtProxyHost.ActionHandler = (edit => { SaveConfiguration(); });
            

            var lbProxyPort = new Label(widgetsLayer);
            lbProxyPort.text = Strings.Port;
            lbProxyPort.fontColor = HelpTextColor;
            lbProxyPort.rectangle = new Rectangle(X2, Y0 + 2 * (H_L + H_S) + H_TXT2LBL, 1, 1);

            var txtProxyPort = new TextEdit(widgetsLayer);
            txtProxyPort.rectangle = new Rectangle(619, Y0 + 2 * (H_L + H_S), 133, H_L);
            txtProxyPort.horizMargin = 26;
            txtProxyPort.PlaceHolderText = Strings.Port.ToLower();
            txtProxyPort.SetText("");
            txtProxyPort.ActionHandler = (edit => { SaveConfiguration(); });
            

            var lbProxyUser = new Label(widgetsLayer);
            lbProxyUser.text = Strings.User;
            lbProxyUser.fontColor = HelpTextColor;
            lbProxyUser.rectangle = new Rectangle(X0, Y0 + 3 * H_L + 2 * H_S + H_TXT2LBL, 1, 1);

            var txtProxyUser = new TextEdit(widgetsLayer);
            txtProxyUser.horizMargin = 26;
            txtProxyUser.rectangle = new Rectangle(X1, Y0 + 3 * H_L + 2 * H_S, 282, H_L);
            txtProxyUser.PlaceHolderText = Strings.proxy_user;
            txtProxyUser.SetText("");
            txtProxyUser.ActionHandler = (edit => { SaveConfiguration(); });

            var lbProxyPass = new Label(widgetsLayer);
            lbProxyPass.text = Strings.Password;
            lbProxyPass.fontColor = HelpTextColor;
            // Password label at 570 - 190 = 380 and its field at 470, which ends at 470 + 282 =
            // 752.
            lbProxyPass.rectangle = new Rectangle(X2 - 190, Y0 + 3 * H_L + 2 * H_S + H_TXT2LBL, 1, 1);

            var txtProxyPass = new TextEdit(widgetsLayer);
            txtProxyPass.horizMargin = 26;
            txtProxyPass.rectangle = new Rectangle(X2 - 100, Y0 + 3 * H_L + 2 * H_S, 282, H_L);
            txtProxyPass.PlaceHolderText = Strings.proxy_password;
            txtProxyPass.SetText("");
            // Masks the proxy password as it is typed.
            txtProxyPass.IsPasswordType = true;
            txtProxyPass.ActionHandler = (edit => { SaveConfiguration(); });

            var btnSave = new Button(widgetsLayer);
            // Cancel spans x 118 to 400 and Save spans 400 to 682, so the two buttons touch side
            // by side.
            btnSave.rectangle = new Rectangle(400, Y_B, 282, 63);
            btnSave.ClickHandler = (button => { SaveConfiguration(); });

            var btnCancel = new Button(widgetsLayer);
            btnCancel.rectangle = new Rectangle(118, Y_B, 282, 63);
            btnCancel.ClickHandler = (button => { Cancel(); });

            // Slot positions come from the Id constants, not from creation order; every getWidgets
            // lookup below relies on this mapping.
            Widget[] widgets = new Widget[NumWidgets];
            widgets[HostLblId] = lbHost;
            widgets[HostTxtId] = txtHost;
            widgets[PortLblId] = lbPort;
            widgets[PortTxtId] = txtPort;
            widgets[WebSocketButtonId] = btnWebSocket;
            widgets[WebProxyButtonId] = btnWebProxy;
            widgets[ProxyLblId] = lbProxyHost;
            widgets[ProxyNameTxtId] = txtProxyHost;
            widgets[ProxyPortLblId] = lbProxyPort;
            widgets[ProxyPortTxtId] = txtProxyPort;
            widgets[ProxyUserLblId] = lbProxyUser;
            widgets[ProxyUserTxtId] = txtProxyUser;
            widgets[ProxyPassLblId] = lbProxyPass;
            widgets[ProxyPassTxtId] = txtProxyPass;
            widgets[CancelConfigButtonId] = btnCancel;
            widgets[SaveCancelButtonId] = btnSave;

            widgetsLayer.setWidgets(widgets);
        }

        /// <summary>
        /// Updates the flag and the button texture together. Before LoadContent the textures are
        /// still null, but LoadContent sets them again from the flags, so the final look matches
        /// the flag either way.
        /// </summary>
        private void setWebSocketValue(bool newVal)
        {
            isWebSocketChecked = newVal;
            ((Button)widgetsLayer.getWidgets()[WebSocketButtonId]).Texture = 
                newVal ? checkOnTex : checkOffTex;
        }

        /// <summary>
        /// Besides the texture, this enables or disables the eight proxy labels and fields. Their
        /// text is kept while disabled, and SaveConfiguration only reads it when the flag is set.
        /// </summary>
        private void setWebProxyValue(bool newVal)
        {
            isWebProxyChecked = newVal;
            ((Button)widgetsLayer.getWidgets()[WebProxyButtonId]).Texture =
                newVal ? checkOnTex : checkOffTex;

            int[] webProxyConfigWidgets = new int[] { ProxyLblId, ProxyNameTxtId, 
                ProxyPortLblId,
                ProxyPortTxtId, ProxyUserLblId, ProxyUserTxtId, ProxyPassLblId, ProxyPassTxtId };
            foreach (int index in webProxyConfigWidgets)
            {
                widgetsLayer.getWidgets()[index].isEnabled = newVal;
            }
        }

        private void SaveConfiguration()
        {
            // When the manager comes from command-line parameters, saving does nothing.
            // enterScreen also disables the Save button and shows a message in that case.
            if (Global.isManagerFromCLIParams()) return;
            string result = "";
           
            TextEdit hostWdgt = (TextEdit)(widgetsLayer.getWidgets()[HostTxtId]);
            TextEdit portWdgt = (TextEdit)(widgetsLayer.getWidgets()[PortTxtId]);
            uint port;
            // Valid only for 1 to 65535. For example, "8080" passes, "0" and "70000" fail the
            // range check, and "-1" or "abc" fail the parse.
            bool newPortIsValid = uint.TryParse(portWdgt.GetText(), out port) && port > 0 && port <= 65535;
            // Only emptiness after trimming is checked; the host text is not checked for format.
            string host = hostWdgt.GetText().Trim();
            bool newHostIsValid = true;
            if (host == "")
            {
                newHostIsValid = false;
            }

            TextEdit proxyHostWdgt = (TextEdit)(widgetsLayer.getWidgets()[ProxyNameTxtId]);
            TextEdit proxyPortWdgt = (TextEdit)(widgetsLayer.getWidgets()[ProxyPortTxtId]);
            TextEdit proxyUserWdgt = (TextEdit)(widgetsLayer.getWidgets()[ProxyUserTxtId]);
            TextEdit proxyPassWdgt = (TextEdit)(widgetsLayer.getWidgets()[ProxyPassTxtId]);

            bool newProxyHostIsValid = true;
            bool newProxyPortIsValid = true;

            // Starts from the stored proxy values, so with the proxy unchecked the existing proxy
            // settings are written back unchanged instead of being cleared.
            string proxyHost = Global.GetProxyName();
            uint proxyPort = Global.GetProxyPort();
            string proxyUser = Global.GetProxyUser();
            string proxyPass = Global.GetProxyPass();


            if (isWebProxyChecked)
            {
                // On a failed parse TryParse sets proxyPort to 0, but it is only saved when the
                // port is valid.
                newProxyPortIsValid = uint.TryParse(proxyPortWdgt.GetText(), out proxyPort) && proxyPort > 0 && proxyPort <= 65535;
                proxyHost = proxyHostWdgt.GetText().Trim();
                if (proxyHost == "")
                {
                    newProxyHostIsValid = false;
                }
                proxyUser = proxyUserWdgt.GetText().Trim();
                proxyPass = proxyPassWdgt.GetText().Trim();
            }

            // All or nothing: Global is changed only when every required field is valid, and the
            // proxy fields count only when the proxy is checked.
            if (newHostIsValid && newPortIsValid
                && (!isWebProxyChecked || (newProxyHostIsValid && newProxyPortIsValid)))
            {
                // Global is updated before the file write. If the write throws, Global keeps the
                // new values while the screen stays here and shows the error.
                Global.SetManagerName(host);
                Global.SetManagerPort(port);
                Global.SetIsWebSocket(isWebSocketChecked);
                Global.SetUseWebProxy(isWebProxyChecked);
                Global.SetProxyName(proxyHost);
                Global.SetProxyPort(proxyPort);
                Global.SetProxyUser(proxyUser);
                Global.SetProxyPass(proxyPass);

                try
                {
                    Global.SaveConfigToFile(); // If we can't write the file, show error (probably security)
                    // The screen changes only after the write returns without an exception.
                    game.goToScreenState(monoRensaRiaClient.ScreenState.connectingManager);
                }
                catch (Exception exc)
                {
                    // The exception message is appended to the localized prefix and also logged.
                    setErrorMessage(Strings.err_Save_config + exc.Message);
                    Program.log.Error(exc);
                }
            }
            else
            {   //Error messaging for normal config:
                if (!newHostIsValid)
                {
                    // result starts with the host error, if any, and each later error is appended
                    // to it, so several problems show at once.
                    result = string.Format(Strings.err_Server_name, host);
                }
                if (!newPortIsValid)
                {
                    result += string.Format(Strings.err_Port_value, portWdgt.GetText());
                }
                // Focus is set for the port first and then for the host, so when both are invalid
                // the host field ends up focused.
                if (!newPortIsValid)
                {
                    widgetsLayer.FocusedWidget = portWdgt;
                }
                if (!newHostIsValid)
                {
                    widgetsLayer.FocusedWidget = hostWdgt;
                }

                //Error messaging for web proxy config:
                if (isWebProxyChecked)
                {
                    if (!newProxyHostIsValid)
                    {
                        // Proxy errors are only added to the message; focus stays where the checks
                        // above left it.
                        result += string.Format(Strings.err_Proxy_name, proxyHost);
                    }
                    if (!newProxyPortIsValid)
                    {
                        result += string.Format(Strings.err_Proxy_port, proxyPortWdgt.GetText());
                    }
                }

                // Called even when result holds only proxy errors; with the proxy unchecked, the
                // else branch needs an invalid host or port, so result is never empty here.
                setErrorMessage(result);
            }
        }

        private void Cancel()
        {
            // Leaves without touching Global, so unsaved edits are dropped; enterScreen reloads
            // the stored values on the next visit.
            game.goToScreenState(monoRensaRiaClient.ScreenState.connectingManager);
        }

        /// <summary>
        /// Must run after the constructor, since it puts textures onto the widgets already in the
        /// layer.
        /// </summary>
        public override void LoadContent(ContentManager Content)
        {
            base.LoadContent(Content);
            configIcon = Content.Load<Texture2D>("images/button-config");
            // Both host fields use the wide input texture and both port fields use the narrow one;
            // indices 1 and 3 are HostTxtId and PortTxtId.
            inputHostTex = Content.Load<Texture2D>("images/input-wide");
            inputPortTex = Content.Load<Texture2D>("images/input2-normal");
            ((TextEdit)(widgetsLayer.getWidgets()[1])).texture = inputHostTex;
            ((TextEdit)(widgetsLayer.getWidgets()[3])).texture = inputPortTex;

            checkOnTex = Content.Load<Texture2D>("images/check-on");
            checkOffTex = Content.Load<Texture2D>("images/check-off");
            // The separator is only drawn while the proxy is checked.
            separatorLineTex = Content.Load<Texture2D>("images/separator-line");

            //Add "Chceckboxes" - small buttons
            if (isWebSocketChecked)
            {
                ((Button)widgetsLayer.getWidgets()[WebSocketButtonId]).Texture = checkOnTex;
            }
            else
            {
                ((Button)widgetsLayer.getWidgets()[WebSocketButtonId]).Texture = checkOffTex;
            }
            ((Button)widgetsLayer.getWidgets()[WebProxyButtonId]).Texture =
                isWebProxyChecked ? checkOnTex : checkOffTex;
            ((TextEdit)widgetsLayer.getWidgets()[ProxyNameTxtId]).texture = inputHostTex;
            ((TextEdit)widgetsLayer.getWidgets()[ProxyPortTxtId]).texture = inputPortTex;
            // The proxy user and password fields share one background texture.
            Texture2D web_user_pass_bg = Content.Load<Texture2D>("images/input1-normal");
            ((TextEdit)widgetsLayer.getWidgets()[ProxyUserTxtId]).texture = web_user_pass_bg;
            ((TextEdit)widgetsLayer.getWidgets()[ProxyPassTxtId]).texture = web_user_pass_bg;
            Button btnCancel = (Button)widgetsLayer.getWidgets()[CancelConfigButtonId];
            btnCancel.Texture = Content.Load<Texture2D>("images/button-cancel");
            btnCancel.setText(Strings.discard_changes);
            btnCancel.CenterText();
            // After centering, the Cancel text is nudged 10 pixels right and 1 up, while the Save
            // text is only moved 1 up.
            btnCancel.relativeTextPosition.X += 10;
            btnCancel.relativeTextPosition.Y += -1;

            Button btnSave = (Button)widgetsLayer.getWidgets()[SaveCancelButtonId];
            btnSave.Texture = Content.Load<Texture2D>("images/button-ok");
            btnSave.setText(Strings.save_changes);
            btnSave.CenterText();
            btnSave.relativeTextPosition.Y += -1;
        }


        /// <summary>
        /// Adds nothing to the base update; input and widget handling happen in the base class.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);

        }

        public override void Draw(SpriteBatch pSpriteBatch, GameTime gameTime)
        {
            // Drawing order matters: background first, then the base class draws over it, then the
            // captions and icon go on top.
            DrawBackground(pSpriteBatch, gameTime);

            base.Draw(pSpriteBatch, gameTime);

            // Caption placed 62 pixels right of X0_CHK and H_BTN2LBL below the top of the 32-pixel
            // checkbox at x 207.
            pSpriteBatch.DrawString(monoRensaRiaClient.FontHelpText, Strings.WebSockets,
                new Vector2(X0_CHK + 62, 260 + H_BTN2LBL),
                HelpTextColor);
            pSpriteBatch.DrawString(monoRensaRiaClient.FontHelpText, Strings.WebProxy,
                new Vector2(X0_CHK + 222, 260 + H_BTN2LBL),
                HelpTextColor);

            if (isWebProxyChecked)
            {
                // Drawn at y 183 + 154 - 30 = 307, between the checkbox row (260 to 292) and the
                // proxy row at 337, and 702 wide, from x 30 to 732.
                pSpriteBatch.Draw(separatorLineTex, new Rectangle(X0, Y0 + 2 * (H_L + H_S) - 2 * H_S, 702, 22), Color.White);
            }

            
            //Add config icon
            pSpriteBatch.Draw(configIcon, configButtonRectangle, Color.White);
        }

        public override void enterScreen()
        {
            base.enterScreen();
            // Fixes the window to the base WIDTH and HEIGHT and turns off resizing, so the
            // absolute coordinates above stay valid.
            game.graphics.PreferredBackBufferWidth = WIDTH;
            game.graphics.PreferredBackBufferHeight = HEIGHT;
            game.graphics.ApplyChanges();
            game.Window.AllowUserResizing = false;
            game.IsMouseVisible = true;	//Enable cursor on this screen (for input only)
            // Clears any status text left by a previous screen.
            setStatusMessage(""); //Hide status message.

            ((TextEdit)widgetsLayer.getWidgets()[HostTxtId]).SetText(Global.GetManagerName());
            ((TextEdit)widgetsLayer.getWidgets()[PortTxtId]).SetText(Global.GetManagerPort().ToString());

            // Uses the setters instead of assigning the fields, so the textures and the enabled
            // state of the proxy widgets match the loaded values.
            setWebSocketValue(Global.GetIsWebSocket());
            setWebProxyValue(Global.GetUseWebProxy());
            ((TextEdit)widgetsLayer.getWidgets()[ProxyNameTxtId]).SetText(Global.GetProxyName());
            ((TextEdit)widgetsLayer.getWidgets()[ProxyPortTxtId]).SetText(Global.GetProxyPort().ToString());
            ((TextEdit)widgetsLayer.getWidgets()[ProxyUserTxtId]).SetText(Global.GetProxyUser());
            ((TextEdit)widgetsLayer.getWidgets()[ProxyPassTxtId]).SetText(Global.GetProxyPass());


            // Checked after the fields are filled, so the stored values are still shown even
            // though saving is blocked.
            if (Global.isManagerFromCLIParams())
            {
                ((Button)widgetsLayer.getWidgets()[SaveCancelButtonId]).isEnabled = false;
                setErrorMessage(Strings.msg_config_save_disabled);
            }
        }

        /// <summary>
        /// Adds nothing beyond the base class; no state of this screen is reset on leaving.
        /// </summary>
        public override void leaveScreen()
        {
            base.leaveScreen();
        }
    }
}
