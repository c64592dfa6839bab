/*
 * Runs the closing screen. Update shows an inactivity status message if that flag is set.
 * Otherwise, on a lost or ended connection, it shows a ten-second countdown as an error and then
 * asks the game to switch to the closed screen state. enterScreen puts the window in a fixed-size,
 * non-resizable, windowed mode with the mouse visible. The screen holds no widgets.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;


using monoRensaRiaClient.gui;

namespace monoRensaRiaClient.Screens {
    class ExitScreen : FormScreen {

        public ExitScreen( monoRensaRiaClient pGame, BaseDesignType b) : base( pGame,  b) {
            Widget[] widgets = new Widget[] {
            };

            widgetsLayer.setWidgets(widgets);
        }

        public override void LoadContent(ContentManager Content) {
            base.LoadContent(Content);

        }

        public override void Update(GameTime gameTime) {
            if ( Global.inactivityClose ) {
                setStatusMessage(Resources.Strings.err_Program_closed_inactivity);
            } else {
                if ( Global.connectionLost || Global.connectionEnded ) {
                    // The countdown is measured from enterScreenTime, so nothing is shown or
                    // closed until that value is set.
                    if ( enterScreenTime.HasValue ) {
                        TimeSpan gameStartTime = enterScreenTime.Value;
                        TimeSpan total = gameTime.TotalGameTime.Subtract(gameStartTime);

                        // Seconds is the whole-seconds component of the elapsed span, not the
                        // total: at 3.7 s it is 3 and the message reads 7 seconds; at 10 s the
                        // screen state changes to closed.
                        int againInSeconds = total.Seconds;
                        string  statusMessage = String.Format("Se ha perdido la conexion de red. El programa se cerrara en {0} segundos.", 10- againInSeconds);
                        setErrorMessage(statusMessage);
                        if (againInSeconds >= 10)
                        {
                            game.goToScreenState(monoRensaRiaClient.ScreenState.closed);
                        }
                    }
                }
            }
            base.Update(gameTime);
        }

        public override void Draw(SpriteBatch pSpriteBatch, GameTime gameTime) {
            DrawBackground(pSpriteBatch, gameTime);

            base.Draw(pSpriteBatch, gameTime);
        }

        public override void enterScreen() {
            base.enterScreen();

            // The back buffer size is applied first. Full screen is then switched off and applied
            // in a second ApplyChanges, so both settings are committed.
            game.graphics.PreferredBackBufferWidth = WIDTH;
            game.graphics.PreferredBackBufferHeight = HEIGHT;
            game.graphics.ApplyChanges();

            game.Window.AllowUserResizing = false;

            game.IsMouseVisible = true;

            game.graphics.IsFullScreen = false;
            game.graphics.ApplyChanges();
        }

        public override void leaveScreen() {
            base.leaveScreen();
        }
    } // class ExitScreen
} // namespace
