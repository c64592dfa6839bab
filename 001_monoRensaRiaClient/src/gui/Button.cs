/*
 * Implements a textured push button. Its ClickHandler runs on a space character, the Enter key or
 * OnActivateUp. Draw chooses an opacity from focus, state and the enabled flag, then draws the
 * texture, an optional focus overlay and the label. OnMouseOver slides the button down by
 * YHoverDisplacement pixels over half a second from InitialY, and OnMouseNotOver snaps it back.
 * setText and setTextFont keep shownText in step with the font and width, shortening long labels
 * in the middle with "...".
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace monoRensaRiaClient.gui {
    public class Button : Widget {
        public static bool activateSquareButtonsWorkAround = true;

        public static readonly Color pressedColor = Color.LightSteelBlue;
        public static readonly Color hoverColor = Color.LightBlue;

        public Texture2D Texture;
        public Rectangle relativeTextureRectangle = new Rectangle();

        public Texture2D TextureFocused;

        /// <summary>
        /// 5,000,000 ticks of 100 ns each is 0.5 seconds, the length of the hover slide.
        /// </summary>
        private readonly TimeSpan YDisplacementTime = new TimeSpan( 5000000 );
        private string text;
        private string shownText;
        private SpriteFont textFont;
        public Point relativeTextPosition;
        public bool isInvisibleWhenDisabled = true;
        public bool applyTextFocusedEffect;
        protected TimeSpan? mouseOverInitTime;
        public int InitialY;
        public int YHoverDisplacement;

        public Button(WidgetsLayer wl) : base(wl) {}

        public Action<Button> ClickHandler;

        public enum State {
            HOVER, UP, JUST_RELEASED, DOWN
        };

        public State state = State.UP;

        public Color textColor = Color.White;

        /*
         * *******************
         * LISTENERS
         * *******************
         */

        public void OnActivateUp() {
            if(ClickHandler != null ) {
                ClickHandler(this);
            }
        }
        public override void OnCharEntered(char c) {
            if( c == ' ') {
                if (ClickHandler != null) {
                    ClickHandler(this);
                }
            }
        }
        public override void OnKeyDown(Keys k) {
            if (k == Keys.Enter) {
                if (ClickHandler != null) {
                    ClickHandler(this);
                }
            }
        }

        /*
         * hover
         */
        public void OnMouseOver(GameTime gameTime) {
            if (YHoverDisplacement == 0) {
                return;
            }
            // The first hover call only records the start time; the rectangle starts moving on the
            // next call.
            if (!mouseOverInitTime.HasValue) {
                mouseOverInitTime = gameTime.TotalGameTime;
                return;
            }

            var t = mouseOverInitTime.Value;
            TimeSpan delta = gameTime.TotalGameTime.Subtract(t);
            if (delta > YDisplacementTime) {
                rectangle.Y = InitialY + this.YHoverDisplacement;
            } else {
                // The displacement grows linearly with time: with YHoverDisplacement 10 and delta
                // 250 ms, Y becomes InitialY + 10*250/500 = InitialY + 5.
                rectangle.Y = InitialY + (int)( (delta.TotalMilliseconds * YHoverDisplacement) / YDisplacementTime.TotalMilliseconds);
            }
        }
        /// <summary>
        /// hasEffect tells the caller whether anything changed. It is true only when a hover slide
        /// was in progress and the button has just been reset to InitialY.
        /// </summary>
        public void OnMouseNotOver(ref bool hasEffect) {
            hasEffect = false;
            if (YHoverDisplacement == 0) {
                return;
            }
            if (mouseOverInitTime.HasValue) {
                hasEffect = true;
                mouseOverInitTime = null;
                rectangle.Y = InitialY;
            }
        }


        /*
         * Pintado
         */
        public override void Draw(SpriteBatch pSpriteBatch, GameTime gameTime) {
            base.Draw(pSpriteBatch, gameTime);

            // Opacity is 0.75 by default, 0.95 when focused and 1.0 when DOWN or HOVER. When
            // disabled it is 0.2, or nothing is drawn at all if isInvisibleWhenDisabled is set.
            float alpha = 0.75f;
            if( isFocused()) {
                alpha = 0.95f;
            }

            if ((state == State.DOWN) || (state == State.HOVER)) {
                alpha = 1.0f;
            }

            if ( ! isEnabled ) {
                if (this.isInvisibleWhenDisabled)
                    return;

                alpha = 0.2f;
            }

            Rectangle r = new Rectangle();
            // A zero width or height in relativeTextureRectangle means the texture fills the whole
            // widget rectangle. Otherwise that rectangle is offset from the widget's top-left
            // corner.
            if ( relativeTextureRectangle.Width == 0 || relativeTextureRectangle.Height == 0) {
                r = rectangle;
            } else {
                r.X = rectangle.X + relativeTextureRectangle.X;
                r.Y = rectangle.Y + relativeTextureRectangle.Y;
                r.Width = relativeTextureRectangle.Width;
                r.Height = relativeTextureRectangle.Height;
            }
            pSpriteBatch.Draw( Texture, r, Color.White * alpha);
            if (isFocused() && TextureFocused != null)
                pSpriteBatch.Draw(TextureFocused, r, Color.White * alpha);


            if (!string.IsNullOrEmpty(text)) {
                Vector2 v2Size = textFont.MeasureString(text);

                float textAlpha = 1.0f;
                // The label stays fully opaque unless applyTextFocusedEffect makes it follow the
                // button's opacity.
                if (applyTextFocusedEffect) {
                    textAlpha = alpha;
                }

                pSpriteBatch.DrawString(textFont, shownText, new Vector2(rectangle.X + relativeTextPosition.X,
                    rectangle.Y + relativeTextPosition.Y), textColor * textAlpha );
            }
        }
        /// <summary>
        /// Both edges count as inside, so a point at X + Width or Y + Height is a hit.
        /// </summary>
        public bool hit(int x, int y) {
            return (x >= rectangle.X && x <= rectangle.X+rectangle.Width) &&
                   (y >= rectangle.Y && y <= rectangle.Y + rectangle.Height);
        }



        /*
         * Texto
         */
        public void CenterText() {
            Vector2 v2Size = textFont.MeasureString(text);
            // Centring is done against the texture's size, not the widget rectangle. It needs
            // text, textFont and Texture to be set already.
            relativeTextPosition = new Point((int)(Texture.Bounds.Width - v2Size.X)/2, (int) (Texture.Bounds.Height - v2Size.Y)/2);
        }

        public void setText(string pText) {
            text = pText;
            // The default button font is only filled in when no font was chosen, so a font set
            // earlier through setTextFont is kept.
            if (textFont == null) {
                textFont = monoRensaRiaClient.FontButton;
            }
            calculateShownText();
        }
        public void setTextFont(SpriteFont f) {
            textFont = f;
            if (text != null) {
                calculateShownText();
            }
        }
        /// <summary>
        /// Cuts characters around the middle of text, widening the cut by one on each side per
        /// pass, until the result fits within the rectangle width minus the text offset. For
        /// "ABCDEFGH", i is 4, and the first pass keeps "ABC" and "GH" to give "ABC...GH". The next
        /// pass gives "AB...H".
        /// </summary>
        public void calculateShownText() {
            shownText = text;
            Vector2 v2Size = textFont.MeasureString(text);
            int i = text.Length / 2;
            int j = 0;
            int maxWidth = rectangle.Width - relativeTextPosition.X;
            // Cutting stops at "..." alone when even that does not fit.
            while (v2Size.X > maxWidth && j < i && i + 2 + j <= text.Length) {
                j++;
                string sub1 = text.Substring(0, i-j);
                string sub2 = text.Substring(i+1+j);

                shownText = text.Substring(0, i - j) + "..." + text.Substring(i + 1 + j);
                v2Size = textFont.MeasureString(shownText);

            }
        }
    } // class Button
} // namespace
