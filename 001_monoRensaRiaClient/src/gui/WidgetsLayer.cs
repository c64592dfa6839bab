/*
 * Holds one screen's widgets and routes input to them: once per frame the mouse position and
 * left-button edges drive button states, focus for text fields and lists, and an optional return
 * to the main screen. Key presses move focus with Tab and arm dead-key accents, which later text
 * characters combine with before reaching the focused widget. Focus is the state shared by the
 * mouse, key, text and paste paths, and only enabled widgets receive events.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace monoRensaRiaClient.gui
{
	public class WidgetsLayer
	{
		public monoRensaRiaClient game;
		private Widget[] widgets;

		/// <summary>
		/// When set, a release not over any button sends the game to the main screen, and mouse
		/// input is always reported as handled.
		/// </summary>
		public bool defaultOnMouseDown;
		/// <summary>
		/// Receives keys, characters and pastes; set by clicks on text fields or lists and by Tab.
		/// </summary>
		public Widget FocusedWidget;
		
		public WidgetsLayer (monoRensaRiaClient theGame)
		{
			this.game = theGame;
		}
		
		/// <summary>
		/// Array order sets hit-test priority, Tab order and draw order; mouse handling expects a
		/// non-null array.
		/// </summary>
		public void setWidgets(Widget[] value)
		{
			widgets = value;
		}

		public Widget[] getWidgets()
		{
			return widgets;
		}

        /// <summary>
        /// Left-button state for this frame and the previous one; comparing them gives press and
        /// release edges, so buttonLayerHandleMouse must run exactly once per frame.
        /// </summary>
        private bool PrevMousePressed;
        private bool MousePressed;

        /// <summary>
        /// Samples the button state itself but takes the cursor position from the caller;
        /// isMouseExit carries whatever the buttons' OnMouseNotOver calls set.
        /// </summary>
        public bool buttonLayerHandleMouse(GameTime gameTime, Point shownCursorPosition, out bool isMouseExit)
        {
            MouseState mouseState = Mouse.GetState();
            this.PrevMousePressed = this.MousePressed;
            this.MousePressed = mouseState.LeftButton == ButtonState.Pressed;
            return this.updateWidgets(shownCursorPosition.X, shownCursorPosition.Y, gameTime, out isMouseExit);
        }

        private bool updateWidgets(int mx, int my, GameTime gameTime, out bool isMouseExit)
        {
            bool handled = false;
            isMouseExit = false;
			// The scan stops at the first button under the cursor, so earlier buttons win
			// overlaps; text fields and lists take focus on a press edge but do not stop the scan.
			for(int i=0; i<widgets.Length; i++)
			{
                Widget w = widgets[i];
                if (w.isEnabled)
                {
                    if (w is Button)
                    {
                        Button btn = (Button)w;
                        if (btn.hit(mx, my))
                        {
                            handled = true;
                            // Pressing on the button, and holding it, keeps the state DOWN. On the
                            // release frame, only a button that is still DOWN becomes JUST_RELEASED
                            // and fires below. Releasing over a button that was pressed elsewhere
                            // does nothing.
                            if (this.MousePressed && (!this.PrevMousePressed || btn.state == Button.State.DOWN)) {
                                btn.state = Button.State.DOWN;
                            } else if (!this.MousePressed && this.PrevMousePressed) {
                                if (btn.state == Button.State.DOWN) {
                                    btn.state = Button.State.JUST_RELEASED;
                                }
                            } else {
                                btn.OnMouseOver(gameTime);
                                btn.state = Button.State.HOVER;
                            }
                        }
                        else
                        {
                            // Leaving a button resets it to UP, so a press dragged off and
                            // released elsewhere never fires.
                            btn.OnMouseNotOver(ref isMouseExit);
                            btn.state = Button.State.UP;
                        }
                        
                        // JUST_RELEASED lasts one frame; the next frame turns it into HOVER or UP.
                        if (btn.state == Button.State.JUST_RELEASED)
                        {
                            btn.OnActivateUp();
                        }
                    }
                    else if (w is TextEdit)
                    {
                        TextEdit te = (TextEdit)w;
                        if (te.rectangle.Contains(mx, my) && this.MousePressed && !this.PrevMousePressed)
                        {
                            FocusedWidget = te;
                            te.OnMouseDown(mx, my);
                        }
                    }
                    else if (w is SelectList)
                    {
                        SelectList sl = (SelectList)w;
                        if (sl.rectangle.Contains(mx, my) && this.MousePressed && !this.PrevMousePressed)
                        {
                            FocusedWidget = sl;
                            sl.OnMouseDown(mx, my, gameTime);
                        }
                    }
                    else if (!(w is Label))
                    {
                        Program.log.Debug("w is Not going to be update(). NOT IMPLEMENTED for non buttons/textedit/SelectList");
                    }
                    // Mouse Events handled?  If so don't continue
                    if (handled)
                    {
                        break;
                    }
                }
			}
            // Fires on the release edge only, and only when no button was under the cursor.
            if (this.defaultOnMouseDown && !handled && !MousePressed && PrevMousePressed)
            {
                game.goToScreenState(monoRensaRiaClient.ScreenState.main);
            }

            if (this.defaultOnMouseDown)
            {
                handled = true;
            }

            return handled;
        }
        public void Draw(SpriteBatch pSpriteBatch, GameTime gameTime)
        {
            if(this.getWidgets()!=null)
            {
                for(int i=0; i<this.getWidgets().Length; i++)
                {
                    this.getWidgets()[i].Draw(pSpriteBatch, gameTime);
                }
            }
        }

        private void focusNextWidget()
        {
            focusNextWidget(1);
        }
        private void focusPreviousWidget()
        {
            focusNextWidget(-1);
        }
        /// <summary>
        /// Moves focus to the next enabled, selectable widget in direction dir (1 or −1), wrapping
        /// and trying each widget at most once, the focused one last. Adding 2×Length keeps the
        /// index positive: with 5 widgets and focus at 0, going back gives (10 + 0 − 1) % 5 = 4;
        /// with no focus (−1), forward starts at 0 and backward at 3.
        /// </summary>
        private void focusNextWidget(int dir)
        {
            if (widgets == null || widgets.Length == 0)
                return;

            int focused_i = -1;
            if (FocusedWidget != null)
            {
                // A focused widget missing from the array gives −1 and is treated as no focus.
                focused_i = Array.IndexOf(widgets, FocusedWidget);
            }
            for (int i = 1; i < widgets.Length+1; i++)
            {
                // (2 * widgets.Length + focused_i + i * dir) = to avoid negative remainder for i*dir  < 0
                Widget w = widgets[(2 * widgets.Length + focused_i + i * dir) % widgets.Length];
                if (w.isEnabled && w.IsSelectable)
                {
                    FocusedWidget = w;
                    if (!(w is TextEdit))
                    {
                        break;
                    }
                    ((TextEdit)w).moveCaretToEnd();
                    return;
                }
            }
        }
			
		// Text
        public void handleTextInput(char c)
        {
            // Don't process control characters as text
            if ((c<' ') || c == 127)
            {
                // Characters below space and DEL (127) are dropped, so control codes arriving as
                // text never reach widgets.
                return;
            }

            // Process diacritical marks
            if (activeDiacriticalMark == '´')
            {
                // With a pending dead key a matching vowel becomes its accented form; any other
                // character first sends the bare mark and clears it, then is sent itself, so ´
                // then x gives ´x. After a successful combination the mark is not cleared here;
                // OnKeyDown clears it on any key that is not a dead key.
                if (c == 'a') c = 'á';
                else if (c == 'e') c = 'é';
                else if (c == 'i') c = 'í';
                else if (c == 'o') c = 'ó';
                else if (c == 'u') c = 'ú';
                else if (c == 'A') c = 'Á';
                else if (c == 'E') c = 'É';
                else if (c == 'I') c = 'Í';
                else if (c == 'O') c = 'Ó';
                else if (c == 'U') c = 'Ú';
                else
                {
                    if (FocusedWidget != null && FocusedWidget.isEnabled)
                        FocusedWidget.OnCharEntered(activeDiacriticalMark);
                    activeDiacriticalMark = '\0';
                }
            }
            else if (activeDiacriticalMark == '`')
            {
                if (c == 'a') c = 'à';
                else if (c == 'e') c = 'è';
                else if (c == 'i') c = 'ì';
                else if (c == 'o') c = 'ò';
                else if (c == 'u') c = 'ù';
                else if (c == 'A') c = 'À';
                else if (c == 'E') c = 'È';
                else if (c == 'I') c = 'Ì';
                else if (c == 'O') c = 'Ò';
                else if (c == 'U') c = 'Ù';
                else
                {
                    if (FocusedWidget != null && FocusedWidget.isEnabled)
                        FocusedWidget.OnCharEntered(activeDiacriticalMark);
                    activeDiacriticalMark = '\0';
                }
            }
            else if (activeDiacriticalMark == '^')
            {
                if (c == 'a') c = 'â';
                else if (c == 'e') c = 'ê';
                else if (c == 'i') c = 'î';
                else if (c == 'o') c = 'ô';
                else if (c == 'u') c = 'û';
                else if (c == 'A') c = 'Â';
                else if (c == 'E') c = 'Ê';
                else if (c == 'I') c = 'Î';
                else if (c == 'O') c = 'Ô';
                else if (c == 'U') c = 'Û';
                else
                {
                    if (FocusedWidget != null && FocusedWidget.isEnabled)
                        FocusedWidget.OnCharEntered(activeDiacriticalMark);
                    activeDiacriticalMark = '\0';
                }
            }
            else if (activeDiacriticalMark == '~')
            {
                // Tilde combines only with a and o, in either case.
                if (c == 'a') c = 'ã';
                else if (c == 'o') c = 'õ';
                else if (c == 'A') c = 'Ã';
                else if (c == 'O') c = 'Õ';
                else
                {
                    if (FocusedWidget != null && FocusedWidget.isEnabled)
                        FocusedWidget.OnCharEntered(activeDiacriticalMark);
                    activeDiacriticalMark = '\0';
                }
            }
            else if (activeDiacriticalMark == '¨')
            {
                if (c == 'a') c = 'ä';
                else if (c == 'e') c = 'ë';
                else if (c == 'i') c = 'ï';
                else if (c == 'o') c = 'ö';
                else if (c == 'u') c = 'ü';
                else if (c == 'A') c = 'Ä';
                else if (c == 'E') c = 'Ë';
                else if (c == 'I') c = 'Ï';
                else if (c == 'O') c = 'Ö';
                else if (c == 'U') c = 'Ü';
                else
                {
                    if (FocusedWidget != null && FocusedWidget.isEnabled)
                        FocusedWidget.OnCharEntered(activeDiacriticalMark);
                    activeDiacriticalMark = '\0';
                }
            }

            // The final character, accented or not, goes only to an enabled focused widget; with
            // no focus it is dropped.
            if (FocusedWidget != null && FocusedWidget.isEnabled)
                FocusedWidget.OnCharEntered(c);
        }
        // active diacritical mark
        private char activeDiacriticalMark;
        /// <summary>
        /// Tab changes focus before the key is forwarded, so the newly focused widget also receives
        /// the Tab. Every key then sets or clears the dead key: OemQuotes alone gives acute and
        /// with Shift diaeresis, OemOpenBrackets alone gives grave and with Shift circumflex, Alt
        /// with OemSemicolon gives tilde, and Control blocks all of them.
        /// </summary>
        public void OnKeyDown(Keys k, bool shiftPressed)
        {
            Program.log.DebugFormat("WidgetsLayer.OnKeyDown({0})", k.ToString());
            if (k == Keys.Tab)
            {
                if (shiftPressed)
                {
                    focusPreviousWidget();
                }
                else
                {
                    focusNextWidget();
                }
            }
            if (FocusedWidget != null && FocusedWidget.isEnabled)
                FocusedWidget.OnKeyDown(k);

            // Modifiers are read from the live keyboard state, not the shiftPressed argument, so
            // Alt and Control can be checked too.
            KeyboardState kbstate = Keyboard.GetState();
            // Process diacritical marks
            if (k == Keys.OemQuotes && !kbstate.IsKeyDown(Keys.LeftAlt) && !kbstate.IsKeyDown(Keys.RightAlt) && !kbstate.IsKeyDown(Keys.LeftControl) && !kbstate.IsKeyDown(Keys.RightControl) && !kbstate.IsKeyDown(Keys.LeftShift) && !kbstate.IsKeyDown(Keys.RightShift))
            {
                this.activeDiacriticalMark = '´';
            }
            else if (k == Keys.OemOpenBrackets && !kbstate.IsKeyDown(Keys.LeftAlt) && !kbstate.IsKeyDown(Keys.RightAlt) && !kbstate.IsKeyDown(Keys.LeftControl) && !kbstate.IsKeyDown(Keys.RightControl) && !kbstate.IsKeyDown(Keys.LeftShift) && !kbstate.IsKeyDown(Keys.RightShift))
            {
                this.activeDiacriticalMark = '`';
            }
            else if (k == Keys.OemOpenBrackets && (kbstate.IsKeyDown(Keys.RightShift) || kbstate.IsKeyDown(Keys.LeftShift)) && !kbstate.IsKeyDown(Keys.LeftAlt) && !kbstate.IsKeyDown(Keys.RightAlt) && !kbstate.IsKeyDown(Keys.LeftControl) && !kbstate.IsKeyDown(Keys.RightControl))
            {
                this.activeDiacriticalMark = '^';
            }
            else if (k == Keys.OemSemicolon && (kbstate.IsKeyDown(Keys.LeftAlt) || kbstate.IsKeyDown(Keys.RightAlt)) && !kbstate.IsKeyDown(Keys.LeftShift) && !kbstate.IsKeyDown(Keys.RightShift) && !kbstate.IsKeyDown(Keys.LeftControl) && !kbstate.IsKeyDown(Keys.RightControl))
            {
                this.activeDiacriticalMark = '~';
            }
            else if (k == Keys.OemQuotes && (kbstate.IsKeyDown(Keys.LeftShift) || kbstate.IsKeyDown(Keys.RightShift)) && !kbstate.IsKeyDown(Keys.LeftAlt) && !kbstate.IsKeyDown(Keys.RightAlt) && !kbstate.IsKeyDown(Keys.LeftControl) && !kbstate.IsKeyDown(Keys.RightControl))
            {
                this.activeDiacriticalMark = '¨';
            }
            else
                this.activeDiacriticalMark = '\0';
        }
        /// <summary>
        /// Pastes reach only an enabled focused TextEdit; any other focused widget ignores them.
        /// </summary>
        public void OnTextPasted(string clipboardCont)
        {
            if (FocusedWidget != null && FocusedWidget.isEnabled && FocusedWidget is TextEdit)
                ((TextEdit)FocusedWidget).OnTextPasted(clipboardCont);
        }
		
	}	
}
