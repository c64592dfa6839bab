using System;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace monoRensaRiaClient.gui
{
    /// <summary>
    /// One row of a SelectList. The rectangle is in screen coordinates and is set by setValues.
    /// lastClickInstant holds the time of the last single click, for double-click detection.
    /// </summary>
    class SelectCell {
        public string id, name;
        public TimeSpan lastClickInstant;
        public Rectangle rectangle;
        public SelectCell( string id, string name) {
            this.id = id;
            this.name = name;
        }

    }
    /// <summary>
    /// Shows a vertical list of desktops. setValues builds one cell per Desktop and places the
    /// rows. Draw paints a framed background, then draws the rows clipped to the padded inner area
    /// and highlights the selected row. Arrow, Home, End and page keys move the selection, and
    /// Enter fires ActionHandler. A click selects a row; a quick second click on the selected row
    /// fires ActionHandler. Draw ends and restarts the caller's SpriteBatch, so a batch must
    /// already be begun when it is called.
    /// </summary>
    class SelectList : Widget
    {
        private const int ListPadding = 12;
        private const int BorderWidth = 2;
        private const int HorizCellPadding = 14;
        private const int VerticaCellPadding = 12;

        private SelectCell[] cells;
        private int selectedCellIndex;
        private readonly RasterizerState scissorRasterizerState = new RasterizerState() { ScissorTestEnable = true };

        public SelectList( WidgetsLayer wl) : base(wl)  { }

        public Action<SelectList> ActionHandler;

        public bool transparentBackground;

        public void setValues(Desktop[] values) {
            cells = new SelectCell[values.Length];
            for (int i = 0; i < values.Length; i++) {
                this.cells[i] = new SelectCell(values[i].id, values[i].name);
            }

            this.selectedCellIndex = 0;

            // Each row is one line of the font plus 12 pixels. If LineSpacing is 20, rows are 32
            // high: row i starts at rectangle.Y + 12 + 32*i and is rectangle.Width - 24 wide.
            int rowHeight = monoRensaRiaClient.FontBottomLine.LineSpacing + ListPadding;
            Rectangle contentRectangle = new Rectangle(
                rectangle.X + ListPadding,
                rectangle.Y + ListPadding,
                rectangle.Width - 2*ListPadding,
                rowHeight); 

            // Rows are placed from the rectangle as it is at this call, so moving the widget later
            // does not move them until setValues runs again.
            for (int i = 0; i < cells.Length; i++)
            {
                int y = i * rowHeight;
                cells[i].rectangle = new Rectangle(
                    contentRectangle.X,
                    contentRectangle.Y + y,
                    contentRectangle.Width,
                    contentRectangle.Height);
            }
        }

        /// <summary>
        /// With no cells, index 0 is out of range and the array access throws.
        /// </summary>
        public SelectCell GetSelectedCell() {
            return cells[this.selectedCellIndex];
        }

        public override void Draw(SpriteBatch pSpriteBatch, GameTime gameTime) {
            base.Draw(pSpriteBatch, gameTime);

            // A black fill with a white fill inset by BorderWidth on each side leaves a 2-pixel
            // black frame.
            if( !transparentBackground) {
                pSpriteBatch.Draw(monoRensaRiaClient.WhiteTex, this.rectangle , Color.Black);
                Rectangle frameRectangle = new Rectangle(
                    rectangle.X + BorderWidth,
                    rectangle.Y + BorderWidth,
                    rectangle.Width - 2 * BorderWidth, 
                    rectangle.Height - 2* BorderWidth);
                pSpriteBatch.Draw(monoRensaRiaClient.WhiteTex, frameRectangle, Color.White);
            }
            // The scissor test only applies to a batch begun with a rasterizer state that enables
            // it. The current batch is ended and restarted in Immediate mode, so rows below the
            // padded area are clipped.
            pSpriteBatch.End();

            pSpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, null, null, scissorRasterizerState, null, null);

            Rectangle contentRectangle = new Rectangle(
                rectangle.X + ListPadding,
                rectangle.Y + ListPadding,
                rectangle.Width - 2*ListPadding,
                rectangle.Height - 2*ListPadding);
            // The scissor rectangle is set after Begin. In Immediate mode each draw is sent as it
            // is made, so this rectangle is the one in force for the rows.
            pSpriteBatch.GraphicsDevice.ScissorRectangle = contentRectangle;

            for (int i = 0; i < cells.Length; i++)
            {
                Color fontColor = new Color(128, 128, 128);
                SelectCell cell = cells[i];

                if (i == this.selectedCellIndex) {
                    pSpriteBatch.Draw(monoRensaRiaClient.SelectedItemTex, 
                        cell.rectangle, 
                        Color.White);
                    fontColor = new Color(62, 93, 107);
                }

                // A row shows its name, and falls back to its id when the name is null or empty.
                string s = cell.id;
                if (!string.IsNullOrEmpty(cell.name))
                    s = cell.name;

                SpriteFont font = monoRensaRiaClient.FontBottomLine;
                // Text sits HorizCellPadding + 2 pixels from the row's left edge and is centred
                // vertically in the row.
                pSpriteBatch.DrawString(font, s,
                    new Vector2(cell.rectangle.X + HorizCellPadding + 2, cell.rectangle.Y + (cell.rectangle.Height - font.LineSpacing) / 2),
                    fontColor);
            }
            // vuelve a mi modo normal
            pSpriteBatch.End();
            // The batch is restarted in Deferred mode with default states, whatever settings the
            // caller had begun with.
            pSpriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, null, null);
        } // Draw

        public override void OnCharEntered(char c) { }

        public override void OnKeyDown(Keys k) {
            // An empty list ignores every key, which also keeps the modulo operations below from
            // dividing by zero.
            if (cells.Length == 0)
                return;
            switch (k) {
                case Keys.Up:
                    // Up and Down wrap around: with 5 cells, Up from 0 gives (0 - 1 + 5) % 5 = 4.
                    selectedCellIndex = (selectedCellIndex - 1 + this.cells.Length) % this.cells.Length;
                    break;
                case Keys.Down:
                    selectedCellIndex = (selectedCellIndex + 1) % this.cells.Length;
                    break;
                case Keys.Home:
                    this.selectedCellIndex = 0;
                    break;
                case Keys.End:
                    this.selectedCellIndex = this.cells.Length - 1;
                    break;
                case Keys.PageUp:
                    // Page keys move by 10 and clamp instead of wrapping: from 3, PageUp gives 0,
                    // and PageDown with 5 cells gives 4. The modulo after the clamp leaves the
                    // index unchanged.
                    selectedCellIndex -= 10;
                    selectedCellIndex = Math.Max(selectedCellIndex, 0);
                    selectedCellIndex %= cells.Length;
                    break;
                case Keys.PageDown:
                    selectedCellIndex += 10;
                    selectedCellIndex = Math.Min(selectedCellIndex, cells.Length - 1);
                    selectedCellIndex %= cells.Length;
                    break;
                case Keys.Enter:
                    if (ActionHandler != null) {
                        ActionHandler(this);
                    }
                    break;
            }
        }

        /// <summary>
        /// A second click on the same, selected cell within 500 ms fires ActionHandler and resets
        /// that cell's time, so a third click does not fire it again.
        /// </summary>
        public void OnMouseDown(int mx, int my, GameTime gameTime) {
            Point p = new Point(mx, my);
            if (!rectangle.Contains(p))
                return;
            for (int i = 0; i < cells.Length; i++)
                if (cells[i].rectangle.Contains(p)) {
                    // lastClickInstant starts at zero, so within the first 500 ms of game time a
                    // single click on the selected cell already counts as a double click.
                    double millseconds = (gameTime.TotalGameTime - cells[i].lastClickInstant).TotalMilliseconds;
                    if (  millseconds < 500 && i == selectedCellIndex ) {
                        if (ActionHandler != null) {
                            ActionHandler(this);
                        }
                        cells[i].lastClickInstant = new TimeSpan();
                    } else {
                        // A click on any other row, or a slow click, selects that row and starts a
                        // new double-click window from now.
                        selectedCellIndex = i;
                        cells[i].lastClickInstant = gameTime.TotalGameTime;
                    }
                }
        }
    }

}
