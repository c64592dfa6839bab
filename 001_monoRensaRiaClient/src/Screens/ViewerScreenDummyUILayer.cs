/*
 * Gives a viewer screen the members it calls on a UI layer, but does nothing. Every method is
 * empty or returns a fixed value. Update always returns true. Mouse input is never reported as
 * handled and never raises an exit event. Drawing, resizing, titles and menu state have no effect.
 * The three public flags are plain fields that nothing here sets.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;


using log4net;

namespace monoRensaRiaClient.Screens {
    class ViewerScreenDummyUILayer{

        public bool activatedMenu;
        public bool showFMPInterface;
        public bool showUSBRedirInterface;

        public void setFullScreenState(bool fullscreen ) {
        }

        public void LoadContent(Microsoft.Xna.Framework.Content.ContentManager Content) {
        }

        public void Initialize(monoRensaRiaClient pGame, ViewerScreen pScreen) {
        }

        public bool Update() {
            return true;
        }

        /// <summary>
        /// The out parameter must be assigned, so it is set to false; the false return says the
        /// mouse input was not taken.
        /// </summary>
        public bool UpdateMouseInput(GameTime gameTime, Point shownCursorPosition, out bool mouseExitEvent ) {
            mouseExitEvent = false;
            return false;
        }

        public void Draw(SpriteBatch spriteBatch, GameTime gameTime) {
        }

        public void setActivatedMenu( bool v) {
        }

        public void Resize( int winWidth, int winHeight ) {
        }

        private void positionWidgets() {
        }

        public void SetTitle(string t ) {
        }

        public void setShowPowerEventsInterface( bool p ) {
        }

    } // class ViewerScreenDummyUILayer
} // namespace
