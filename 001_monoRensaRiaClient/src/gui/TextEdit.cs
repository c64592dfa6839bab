/*
 * Implements a single-line text input. Text holds the content and caretIndex is a position in
 * Text. firstVisibleIndex is the first character shown. DisplayedText is the part of Text, masked
 * when IsPasswordType is set, that fits in the rectangle width minus both margins. Each edit moves
 * the caret and calls recalculateVisibleText, which scrolls the window so the caret stays visible
 * and rebuilds DisplayedText. Draw shows that text or the placeholder and a blinking caret. Enter
 * fires ActionHandler, and pasted text is typed in one character at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace monoRensaRiaClient.gui {
    public class TextEdit : Widget {
        public Texture2D texture;

        private  static readonly Color TextColor = Color.Black;

        private int caretIndex;
        private int firstVisibleIndex;
        public int horizMargin;
        public Action<TextEdit> ActionHandler;
        private bool isPasswordType;

        private const float BlinkInterval = 500.0f;

        /// <summary>
        /// Only switching masking on rebuilds DisplayedText at once. After switching it off, the
        /// masked text stays until the next recalculation.
        /// </summary>
        public bool IsPasswordType {
            get {
                return this.isPasswordType;
            }
            set {
                this.isPasswordType = value;
                if (value) {
                    this.DisplayedText = ToDisplayedText(Text);
                }
            }
        }

        private string Text = "";
        private string DisplayedText = "";
        public string PlaceHolderText = "";

        private const char PasswordChar = '•';

        public TextEdit(WidgetsLayer wl) : base(wl) { }

        public string GetText() {
            return Text;
        }

        public void SetText(string s) {
            this.Text = s;
            // The caret is pulled back if the new text is shorter: caret 8 with "abc" becomes 3.
            caretIndex = Math.Min(caretIndex, s.Length);
            recalculateVisibleText();
        }

        public override void Draw(SpriteBatch pSpriteBatch, GameTime gameTime) {
            if ( ! isEnabled ) {
                return ;
            }

            base.Draw(pSpriteBatch, gameTime);

            SpriteFont font = monoRensaRiaClient.FontInput;
            int fHeight = font.LineSpacing;

            if (texture != null) {
                Color alpha = Color.White * 0.75f;
                if (isFocused()) {
                    alpha = Color.White * 0.95f;
                }
                pSpriteBatch.Draw(texture, new Vector2(rectangle.X, rectangle.Y), alpha);
            }

            float textY = rectangle.Y + (rectangle.Height - fHeight) / 2;
            float textX = rectangle.X + horizMargin;
            // The placeholder appears at half opacity only when nothing is visible in the box.
            if ( DisplayedText != "") {
                pSpriteBatch.DrawString(font, this.DisplayedText, new Vector2(textX, textY), TextColor);
            } else {
                pSpriteBatch.DrawString(font, this.PlaceHolderText, new Vector2(textX, textY), TextColor  * 0.5f );
            }

            // The caret is placed after the visible characters before it, caretIndex -
            // firstVisibleIndex of them, moved one pixel left.
            int widthBeforeCaret = (int)font.MeasureString(
                this.DisplayedText.Substring(0, caretIndex - firstVisibleIndex)).X - 1;

            if (isFocused()) {
                if ( theWidgetsLayer.game.IsActive ) {
                    // Milliseconds is the 0–999 part of game time, so the caret shows for the
                    // first 500 ms of each second. It is only drawn while the widget is focused
                    // and the game window is active.
                    if (gameTime.TotalGameTime.Milliseconds % 1000 < BlinkInterval) {
                        pSpriteBatch.Draw(monoRensaRiaClient.BlackTex,
                            new Rectangle((int)textX + widthBeforeCaret, (int)textY, 2, fHeight),
                            Color.White);
                    }
                }
            }
        }

        /// <summary>
        /// The caret is set from the click position without scrolling, since the click can only
        /// land on the visible characters.
        /// </summary>
        public void OnMouseDown(int mx, int my) {
            int xInTextBox = mx - rectangle.X;
            caretIndex = GetCaretOffsetAtX(xInTextBox);
        }
        public override void OnCharEntered(char c) {

            // Each typed character goes in at the caret, and the caret then moves past it.
            Text = Text.Insert(caretIndex, c.ToString());
            caretIndex++;

            recalculateVisibleText();
        }

        public override void OnKeyDown(Keys k) {
            switch (k) {
                case Keys.Left:
                    if (caretIndex > 0)
                        caretIndex--;
                    recalculateVisibleText();
                    break;
                case Keys.Right:
                    if (caretIndex < Text.Length)
                        caretIndex++;
                    recalculateVisibleText();
                    break;
                case Keys.Delete:
                    if (caretIndex < Text.Length) {
                        Text = Text.Remove(caretIndex, 1);
                        recalculateVisibleText();
                    }
                    break;
                case Keys.Back:
                    if (caretIndex > 0) {
                        Text = Text.Remove(caretIndex - 1, 1);
                        caretIndex--;
                        recalculateVisibleText();
                    }
                    break;
                case Keys.Home:
                    // Home also resets the scroll window, so the text is shown from its first
                    // character.
                    caretIndex = firstVisibleIndex = 0;
                    recalculateVisibleText();
                    break;
                case Keys.End:
                    caretIndex = Text.Length;
                    recalculateVisibleText();
                    break;
                case Keys.Enter:
                    if (ActionHandler != null) {
                        ActionHandler(this);
                    }
                    break;
            }
        }

        public void OnTextPasted(string s) {
            foreach (char c in s) {
                // Control characters such as newlines and tabs are dropped from pasted text.
                if (!char.IsControl(c)) {
                    OnCharEntered(c);
                }
            }
        }

        // returns in which character offset is a certain x
        private int GetCaretOffsetAtX(int _x) {
            SpriteFont font = monoRensaRiaClient.FontInput;

            // Measures longer and longer prefixes of DisplayedText until one ends to the right of
            // x, then rounds to the nearer character boundary. If a character spans 10 to 20 and x
            // is 13, 20 - 13 = 7 is at least half of 10, so the caret goes before it. At x 17 the
            // caret goes after it. With empty DisplayedText the result is firstVisibleIndex.
            int i = 0;
            float last_x = horizMargin, prev_x = 0;
            while ( i < DisplayedText.Length ) {
                i ++;
                prev_x = horizMargin + font.MeasureString(DisplayedText.Substring(0, i)).X;
                if (prev_x > _x) {
                    break;
                }
                last_x = prev_x;
            }
            if (i > 0 && ! (prev_x - _x < (prev_x - last_x ) / 2 ) ) {
                i--;
            }

            // The offset within the visible text is turned back into an index into Text.
            return firstVisibleIndex + i ;
        }

        private string asShownText( string s ) {
            if ( s == null) {
                return "";
            } else {
                // The mask has the same length as the text, so caret and scroll indexes apply to
                // both.
                return this.isPasswordType ? "".PadLeft(s.Length, PasswordChar) : s;
            }
        }

        /// <summary>
        /// Masks the text, drops the first firstVisibleIndex characters, then shortens from the end
        /// until the rest fits in rectangle.Width - 2*horizMargin. i2 counts the end position in
        /// the full string. Without a loaded font, nothing is cut.
        /// </summary>
        private string ToDisplayedText(string s ) {
            string s2 = asShownText(s);
            int i2 = s2.Length;
            s2 = s2.Substring(this.firstVisibleIndex);

            SpriteFont fi = monoRensaRiaClient.FontInput;
            if ( fi != null) {
                while (fi.MeasureString(s2.Substring(0, i2 - this.firstVisibleIndex)).X > rectangle.Width - 2 * horizMargin) {
                    i2--;
                }
            }

            return s2.Substring(0, i2 - this.firstVisibleIndex);
        }

        private void recalculateVisibleText() {
            // A caret left of the window moves the window's start back to the caret.
            if (caretIndex < firstVisibleIndex) {
                firstVisibleIndex = caretIndex;
            }

            string s = asShownText(this.Text);

            SpriteFont fi = monoRensaRiaClient.FontInput;
            if (fi != null) {
                // While the text from the window start to the caret is wider than the box, the
                // start moves right one character at a time. For a box 100 wide with a caret after
                // 120 pixels of text, the start advances until that prefix is 100 or less.
                while ( fi.MeasureString(s.Substring(firstVisibleIndex, caretIndex - firstVisibleIndex)).X > rectangle.Width - 2 * horizMargin) {
                    firstVisibleIndex++;
                }
            }

            // The raw Text is passed, since ToDisplayedText applies the password mask itself.
            DisplayedText = ToDisplayedText(Text);
        }

        public void moveCaretToEnd() {
            caretIndex = Text.Length;
            recalculateVisibleText();
        }
    }
}
