/*
 * Shows a fixed line of text as a widget that Tab never focuses: when enabled it draws the base
 * widget, then its text in the help font and colour at the rectangle's top-left corner, and it
 * ignores typed characters and keys.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace monoRensaRiaClient.gui
{
	public class Label : Widget
    {
        public string text = "";
        public Color fontColor = Color.White;
        public Label(WidgetsLayer wl) : base(wl)
        {
            this.isSelectable = false;
        }

        public override void Draw(SpriteBatch pSpriteBatch, GameTime gameTime)
        {
            if (!this.isEnabled)
                return;

            base.Draw(pSpriteBatch, gameTime);

            if (this.text != null)
                pSpriteBatch.DrawString(monoRensaRiaClient.FontHelpText, this.text, new Vector2(this.rectangle.X, this.rectangle.Y), this.fontColor);
        }
        public override void OnCharEntered(char c) { }
        public override void OnKeyDown(Keys k) { }
    }
}
