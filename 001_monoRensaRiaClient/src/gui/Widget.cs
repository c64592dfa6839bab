/*
 * Forms the base of every GUI control. A widget holds its WidgetsLayer and a screen rectangle, has
 * enabled and selectable flags, and must handle typed characters and key presses. Its Draw does
 * nothing by default.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace monoRensaRiaClient.gui
{
    public abstract class Widget
    {
        public WidgetsLayer theWidgetsLayer;

        public Widget(WidgetsLayer wl) {
            this.theWidgetsLayer = wl;
        }

        public abstract void OnCharEntered(char c);
        public abstract void OnKeyDown(Keys k);

        public bool IsSelectable { get { return isSelectable; } }

        public bool isEnabled = true;
        /// <summary>
        /// Only subclasses can change isSelectable; IsSelectable only reads it.
        /// </summary>
        protected bool isSelectable = true;

        public Rectangle rectangle = new Rectangle(0, 10, 0, 10);

        public virtual void Draw(SpriteBatch pSpriteBatch, GameTime gameTime) { }

        public bool isFocused()
        {
            // A widget is focused only when the layer's FocusedWidget is this exact instance.
            return theWidgetsLayer.FocusedWidget == this as Widget;
        }
    }
}
