/*
 * Queues, times, lays out and draws on-screen notices: warning and info notices wait in separate
 * queues and are shown one of each at a time for a fixed duration, while a single shutdown notice
 * covers the whole screen until it is cleared. Update, called every frame, expires shown notices,
 * dequeues the next ones, stamps their show times and recomputes layout; Draw then fades each
 * notice by its age. Layout uses the screen size from ResizeScreen and the graphics device from
 * Initialize, and renders a fresh rounded-box texture for each warning or info notice.
 */
using System;
using System.Collections.Generic;
using monoRensaRiaClient.Screens;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace monoRensaRiaClient.gui
{
	/// <summary>
	/// Values index the fade-in table, so Info, Warning and ALot map to slots 0, 1 and 2 and must
	/// keep this order.
	/// </summary>
	public enum NotificationImportance {
		Info, Warning, ALot
	}
	
	public class Notification
	{
		/// <summary>
		/// Game time at which the controller first showed this notice; zero means not yet shown,
		/// which the shutdown path uses to spot its first frame.
		/// </summary>
		public TimeSpan FirstShown;
		/// <summary>
		/// Game time at which the notice expires; set to FirstShown plus the display duration for
		/// queued notices and left zero for the shutdown notice, which therefore never fades out.
		/// </summary>
		public TimeSpan LastShown;
        /// <summary>
        /// Writable inside the assembly so the controller can change a shutdown notice's text in
        /// place.
        /// </summary>
        protected internal string text;
        public string Text { get { return text; } }
        private readonly NotificationImportance importance;
        public NotificationImportance Importance { get { return importance; } }
		/// <summary>
		/// Background box in screen pixels; the controller's layout pass overwrites it, so the
		/// default matters only before then.
		/// </summary>
		public Rectangle rectangle = new Rectangle(0, 10, 0, 10);
        /// <summary>
        /// Top-left point where the text is drawn, placed inside the rectangle by the layout pass.
        /// </summary>
        public int XText;
        public int YText;
        /// <summary>
        /// Used only when drawing the shutdown notice, shrunk so that wide text fits in 90% of the
        /// screen width.
        /// </summary>
        public float textScale = 1;
        /// <summary>
        /// For warning and info notices the controller creates this texture and disposes it on
        /// relayout or removal; for the shutdown notice it points to a shared black texture.
        /// </summary>
        public Texture2D texture;

        public Notification (string inText, NotificationImportance inImportance)
		{
            text = inText;
            importance = inImportance;
		}

        /// <summary>
        /// Defaulting to Info sends the notice to the info queue.
        /// </summary>
        public Notification(string inText) : this(inText, NotificationImportance.Info)
        {
        }
    }

	public class NotificationController
    {
		// in ms:
		private const uint NotificationDuration = 5000;

		/** size in pixels of margin between text and edge of
		 *  overlay border. */
		private const int paddingSize = 30;
		
		// Queues
        private Queue<Notification> WarningNotifications;
        private Queue<Notification> InfoNotifications;
        /// <summary>
        /// Not queued; only SetShutdownNotification replaces or clears it.
        /// </summary>
        private Notification CurrentShutdownNotification;
        private Notification CurrentWarningNotification;
		private Notification CurrentInfoNotification;

		/// <summary>
		/// Screen size used for layout; zero until ResizeScreen is first called.
		/// </summary>
		private int ScreenWidth;
        private int ScreenHeight;
        /// <summary>
        /// Needed to create notice textures, so Initialize must run before any warning or info
        /// notice is laid out.
        /// </summary>
        private GraphicsDevice graphics;

        /// <summary>
        /// Fade-in time in milliseconds per importance, indexed by the enum value: 1 s for info and
        /// warning and 9 s for the shutdown notice by default; static, so a change reaches every
        /// controller.
        /// </summary>
        static int[] FadeInMillis = {1000, 1000, 9000};

        public NotificationController()
        {
            this.WarningNotifications = new Queue<Notification>();
            this.InfoNotifications = new Queue<Notification>();
        }

        public void Initialize(GraphicsDevice g)
        {
            this.graphics = g;
        }

		// Add notification
		public void AddNotification(Notification n) {
			// ALot notices are neither queued nor shown through this method; they appear only
			// through SetShutdownNotification.
			if (n.Importance == NotificationImportance.Info) {
                this.InfoNotifications.Enqueue(n);
            } else if (n.Importance == NotificationImportance.Warning) {
                this.WarningNotifications.Enqueue(n);
            }
		}

        /// <summary>
        /// Remembers whether the previous Update saw no shutdown notice, so the first Update after
        /// one is cleared still reports a redraw.
        /// </summary>
        private bool previousShutDownNotificationWasNull = true;
        public void SetShutdownNotification(string n)
        {
            // Null or empty text clears the shutdown notice at once, with no fade-out.
            if (n == null || n.Length == 0)
            {
                this.CurrentShutdownNotification = null;
            }
            else
            {
                if (this.CurrentShutdownNotification == null)
                {
                    this.CurrentShutdownNotification = new Notification(n, NotificationImportance.ALot);
                }
                else
                {
                    // Keeping the existing notice keeps its FirstShown, so the fade-in does not
                    // restart; its scale and position are recomputed only at the next layout pass,
                    // such as a resize or a newly shown notice.
                    this.CurrentShutdownNotification.text = n;
                }
            }
        }

        static readonly Color BackgroundColor = new Color(75, 75, 75);

        private float getOpacity(TimeSpan now, Notification n)
        {
            // Notices never become fully opaque; the result tops out at 0.8.
            float maxOpacity = 0.8f;
            // if notification went through some fade-out then fade in again, opacity must restart
            float lastRampDown = (float)now.Subtract(n.FirstShown).TotalMilliseconds / NotificationController.FadeInMillis[(int) n.Importance];
            // After fade-in, and only if an expiry is set, the ramp becomes the time left until
            // LastShown over the same fade time: 500 ms left gives 0.5 again, so fade-out mirrors
            // fade-in, while 3000 ms left gives 3 and is clamped below. The shutdown notice has
            // LastShown zero and stays at 0.8 after fading in.
            if (lastRampDown > 1 && n.LastShown != System.TimeSpan.Zero)
            {
                // fade out
                lastRampDown = (float)n.LastShown.Subtract(now).TotalMilliseconds / NotificationController.FadeInMillis[(int) n.Importance];
            }
            if (lastRampDown > 1)
            {
                lastRampDown = 1;
            }
            return maxOpacity * lastRampDown;
        }
		
		// Draw notification
        public void Draw(SpriteBatch pSpriteBatch, GameTime gameTime)
        {
            
			// Draw order is warning, info, then shutdown, so the full-screen shutdown overlay is
			// painted over the other two.
			if (this.CurrentWarningNotification != null) {

                float warningOpacity = this.getOpacity(gameTime.TotalGameTime, this.CurrentWarningNotification);

                // Tinting white by the opacity scales every channel, fading box and text together.
                pSpriteBatch.Draw(this.CurrentWarningNotification.texture, this.CurrentWarningNotification.rectangle, Color.White * warningOpacity);
                pSpriteBatch.DrawString(monoRensaRiaClient.FontNotification, this.CurrentWarningNotification.Text,
                                        new Vector2(this.CurrentWarningNotification.XText, this.CurrentWarningNotification.YText), ViewerScreenUILayer.BottomLineFontColor * warningOpacity);
			}

			if (this.CurrentInfoNotification != null) {

                float infoOpacity = this.getOpacity(gameTime.TotalGameTime, this.CurrentInfoNotification);

				pSpriteBatch.Draw (this.CurrentInfoNotification.texture, this.CurrentInfoNotification.rectangle, Color.White * infoOpacity);
                pSpriteBatch.DrawString(monoRensaRiaClient.FontNotification, this.CurrentInfoNotification.Text,
                                        new Vector2(this.CurrentInfoNotification.XText, this.CurrentInfoNotification.YText), ViewerScreenUILayer.BottomLineFontColor * infoOpacity);
			}

            if (this.CurrentShutdownNotification != null)
            {

                float infoOpacity = this.getOpacity(gameTime.TotalGameTime, this.CurrentShutdownNotification);

                pSpriteBatch.Draw(this.CurrentShutdownNotification.texture, this.CurrentShutdownNotification.rectangle, Color.White * infoOpacity);
                // Shutdown text uses its own font and the textScale set at layout, so long
                // messages fit the screen width.
                pSpriteBatch.DrawString(monoRensaRiaClient.FontShutdownNotification, this.CurrentShutdownNotification.Text,
                                        new Vector2(this.CurrentShutdownNotification.XText, this.CurrentShutdownNotification.YText), 
                                        ViewerScreenUILayer.BottomLineFontColor * infoOpacity, 0f, Vector2.Zero, this.CurrentShutdownNotification.textScale, SpriteEffects.None, 0);
                            
            }
		}

        /// <summary>
        /// Returns true when any notice is current, when a notice was just shown, or on the first
        /// Update after the shutdown notice is cleared, telling the caller to redraw.
        /// </summary>
        public bool Update (GameTime gameTime)
		{
            bool isVisible = false;
            bool positionChanged = false;

			// Find out when to remove notification
			if (this.CurrentWarningNotification != null) {
                isVisible = true;
				// A notice is dropped on the first frame past LastShown; its fade-out reaches zero
				// at LastShown, so it is already invisible.
				if (this.CurrentWarningNotification.LastShown.CompareTo (gameTime.TotalGameTime) < 0) {
					// The texture belongs to this notice, so it is released before the reference
					// is dropped.
					this.CurrentWarningNotification.texture?.Dispose();
					this.CurrentWarningNotification = null;
					System.Diagnostics.Debug.WriteLine ("Remove warning notification");
				}
			}

			if (this.CurrentInfoNotification != null) {
                isVisible = true;
                if (this.CurrentInfoNotification.LastShown.CompareTo (gameTime.TotalGameTime) < 0) {
					this.CurrentInfoNotification.texture?.Dispose();
					this.CurrentInfoNotification = null;
					System.Diagnostics.Debug.WriteLine ("Remove Info notification");
				}
			}
			
			// Enqueue next notification.
			if(this.CurrentWarningNotification == null && this.WarningNotifications.Count > 0 ) {
				// A queued warning is shown only when the slot is empty, even in the same Update
				// that expired the last one, so there is no empty frame between them; its window
				// runs from FirstShown to FirstShown plus 5000 ms.
				this.CurrentWarningNotification = this.WarningNotifications.Dequeue ();
				this.CurrentWarningNotification.FirstShown = gameTime.TotalGameTime;
				this.CurrentWarningNotification.LastShown = gameTime.TotalGameTime.Add (System.TimeSpan.FromMilliseconds(NotificationController.NotificationDuration));
				positionChanged = true;
                positionNotifications();
				System.Diagnostics.Debug.WriteLine("Created warning notification");

			}
			
			if(this.CurrentInfoNotification == null && this.InfoNotifications.Count > 0) {
				this.CurrentInfoNotification = this.InfoNotifications.Dequeue ();
				this.CurrentInfoNotification.FirstShown = gameTime.TotalGameTime;
				this.CurrentInfoNotification.LastShown = gameTime.TotalGameTime.Add (System.TimeSpan.FromMilliseconds(NotificationController.NotificationDuration));
				positionChanged = true;
				System.Diagnostics.Debug.WriteLine("Created Info notification");
			}
			
			// reposition notifications
			if (this.CurrentShutdownNotification != null)
			{
                isVisible = true;
                // FirstShown is zero only on the first Update after the notice is created, which
                // starts its fade-in and forces a layout pass to size and center it.
                if (this.CurrentShutdownNotification.FirstShown == TimeSpan.Zero)
                {
                    this.CurrentShutdownNotification.FirstShown = gameTime.TotalGameTime;
                    positionChanged = true;
                }
                this.previousShutDownNotificationWasNull = false;
            }
            else if (!this.previousShutDownNotificationWasNull)
            {
                // force position of notifications when ShutDownMessage cleared
                // for fade-out upon Warning/Info messages
                isVisible = true;
                // Reporting visible once after the overlay disappears lets the caller redraw
                // without it; resetting the flag limits this to one frame.
                this.previousShutDownNotificationWasNull = true;
			}

            // One layout pass covers all current notices whenever any notice was newly shown.
            if (positionChanged)
				positionNotifications ();

            return (isVisible || positionChanged);
        }

        /// <summary>
        /// Stores the new window size and lays out the current notices again at once, rebuilding
        /// their textures.
        /// </summary>
        public void ResizeScreen(int winWidth, int winHeight)
        {
            this.ScreenWidth = winWidth;
            this.ScreenHeight = winHeight;
            positionNotifications();
        }

		/// <summary>
		/// Creates a new background texture for each warning or info notice on every call, and
		/// disposes the one it replaces.
		/// </summary>
		private void positionNotifications ()
		{
            Vector2 size;
			if (this.CurrentWarningNotification != null) {
				// calculate size needed for notification:
                size = monoRensaRiaClient.FontNotification.MeasureString(this.CurrentWarningNotification.Text);
                // The box is the measured text plus 30 px padding on each side, centered on
                // screen: 400×30 text on a 1280×720 screen gives a 460×90 box at (410, 315) with
                // text at (440, 345).
                int sizeX = (int)size.X + (2 * NotificationController.paddingSize);
                int sizeY = (int)size.Y + (2 * NotificationController.paddingSize);
				int xPos = (this.ScreenWidth - sizeX) / 2;
                int yPos = (this.ScreenHeight - sizeY) / 2;

                // calculate positions in screen for bg rectangle & text
                this.CurrentWarningNotification.XText = xPos + NotificationController.paddingSize;
                this.CurrentWarningNotification.YText = yPos + NotificationController.paddingSize;
                this.CurrentWarningNotification.rectangle = new Rectangle(xPos, yPos, sizeX, sizeY);
                // Each layout pass allocates a new texture, so the old one is disposed first.
                this.CurrentWarningNotification.texture?.Dispose();
                // Border thickness 12 plus radius 15 must fit in half of each side, so the box
                // needs at least 54 px each way, which the 60 px of padding guarantees; one
                // background colour, one border colour and no shadow give a solid black rounded
                // box with transparent corners.
                this.CurrentWarningNotification.texture = this.CreateRoundedRectangleTexture(this.graphics, sizeX, sizeY, 12, 15, 0,
                                                                        new List<Color> { Color.Black },
                    new List<Color> { Color.Black },
                    1,
                    1
                    );
			}
			if (this.CurrentInfoNotification != null) {
				// calculate size needed for notification:
                size = monoRensaRiaClient.FontNotification.MeasureString(this.CurrentInfoNotification.Text);
                int sizeX = (int)size.X + (2 * NotificationController.paddingSize);
                int sizeY = (int)size.Y + (2 * NotificationController.paddingSize);
                // Anchors the info box bottom-right: the box is text width plus 60 wide, so x =
                // screen width − text width − 60 puts its right edge on the screen edge; y works
                // alike but 40 px higher. 200 px text on a 1280 px screen gives x = 1020 and a 260
                // px box ending at 1280.
                int xPos = (int)(this.ScreenWidth - size.X) - 60;
                int yPos = (int)(this.ScreenHeight - size.Y) - 60 - 40;

                // calculate positions in screen for bg rectangle & text
                this.CurrentInfoNotification.XText = xPos + NotificationController.paddingSize;
                this.CurrentInfoNotification.YText = yPos + NotificationController.paddingSize;
                this.CurrentInfoNotification.rectangle = new Rectangle(xPos, yPos, sizeX, sizeY);
                this.CurrentInfoNotification.texture?.Dispose();
                this.CurrentInfoNotification.texture = this.CreateRoundedRectangleTexture(this.graphics, sizeX, sizeY, 12, 15, 0,
                                                                        new List<Color> { Color.Black },
                                                    new List<Color> { Color.Black },
                                                    1,
                                                    1
                                                    );
			}

			if (this.CurrentShutdownNotification != null)
			{
				// size of ShutDownMsg
                size = monoRensaRiaClient.FontShutdownNotification.MeasureString(this.CurrentShutdownNotification.Text);
                // Text wider than 90% of the screen is scaled to exactly that width: 1200 px text
                // on a 1000 px screen gives scale 0.75, a 900 px line and text x = 50.
                if ( size.X > 0.9f*this.ScreenWidth)
                {
                    this.CurrentShutdownNotification.textScale = (float) (this.ScreenWidth * 0.9f / size.X);
                    size.X *= this.CurrentShutdownNotification.textScale;
                    size.Y *= this.CurrentShutdownNotification.textScale;
                }
                else
                {
                    // Resetting to 1 matters when the screen grows or the text shrinks after an
                    // earlier scale-down.
                    this.CurrentShutdownNotification.textScale = 1f;
                }

				// size of ShutDownMsg overlay (the whole screen for now)
				int sizeX = this.ScreenWidth;
                int sizeY = this.ScreenHeight;
                int posX = 0;
                int posY = 0;

                // screen positions of overlay
                this.CurrentShutdownNotification.XText = (int)(this.ScreenWidth - size.X) / 2;
                this.CurrentShutdownNotification.YText = (int)(this.ScreenHeight - size.Y) / 2;
                this.CurrentShutdownNotification.rectangle = new Rectangle(posX, posY, sizeX, sizeY);

                // A shared texture that this class neither creates nor disposes.
                this.CurrentShutdownNotification.texture = monoRensaRiaClient.BlackTex;
			}

		}

		/// <summary>
		/// Sets the fade-in of ALot notices in whole seconds, so 3 gives 3000 ms; the table is
		/// static, so every controller uses it from the next opacity computation on.
		/// </summary>
		public static void setFadeInSecondsForShutdownNotification(int secs)
		{
			FadeInMillis[2] = secs * 1000;
		}
		
		/// <summary>
		/// Builds a width×height texture pixel by pixel: each pixel first gets a background colour
		/// (solid for one colour, a horizontal blend for two, a blend of blends for three or four),
		/// then ColorBorder keeps it, turns it into border or shadow, or makes it transparent
		/// outside the rounded corners. Throws ArgumentException when colours are missing, the
		/// radius or thickness is below 1, the border does not fit in half of either side, or the
		/// shadow exceeds the radius.
		/// </summary>
		public Texture2D CreateRoundedRectangleTexture(GraphicsDevice graphics, int width, int height, int borderThickness, int borderRadius, int borderShadow, List<Color> backgroundColors, List<Color> borderColors, float initialShadowIntensity, float finalShadowIntensity)
		{
            if (backgroundColors == null || backgroundColors.Count == 0)
            {
                throw new System.ArgumentException(
                    "Must define at least one background color (up to four).");
            }
            else if (borderColors == null || borderColors.Count == 0)
            {
                throw new System.ArgumentException(
                    "Must define at least one border color (up to three).");
            }
            else if (borderRadius < 1)
            {
                throw new System.ArgumentException(
                    "Must define a border radius (rounds off edges).");
            }
            else if (borderThickness < 1)
            {
                throw new System.ArgumentException(
                    "Must define border thikness.");
            }
            else if (borderThickness + borderRadius > height / 2 || borderThickness + borderRadius > width / 2)
            {
                throw new System.ArgumentException(
                    "Border will be too thick and/or rounded to fit on the texture.");
            }
            else if (borderShadow > borderRadius)
            {
                throw new System.ArgumentException(
                    "Border shadow must be lesser in magnitude than the border radius (suggested: shadow <= 0.25 * radius).");
            }
            else
            {
                // The texture is handed to the caller; the controller disposes the ones it keeps.
                Texture2D tex = new Texture2D(graphics, width, height, false, SurfaceFormat.Color);
                // Row-major buffer, pixel (x, y) at x + width·y, which is the layout SetData fills
                // the texture from.
                Color[] mask = new Color[width * height];
                for (int x = 0; x < tex.Width; x++)
                {
                    for (int y = 0; y < tex.Height; y++)
                    {
                        int size = backgroundColors.Count;
                        switch(size)
                        {
                            case 4:
                                Color v1 = Color.Lerp(backgroundColors[0], backgroundColors[1], (float)y / (width - 1));
                                Color v2 = Color.Lerp(backgroundColors[2], backgroundColors[3], (float)y / (height - 1));
                                mask[x + width * y] = Color.Lerp(v1, v2, (float)x / (width - 1));
                                break;
                            case 3:
                                Color v3 = Color.Lerp(backgroundColors[0], backgroundColors[1], (float)y / (width - 1));
                                Color v4 = Color.Lerp(backgroundColors[1], backgroundColors[2], (float)y / (height - 1));
                                mask[x + width * y] = Color.Lerp(v3, v4, (float)x / (width - 1));
                                break;
                            case 2:
                                mask[x + width * y] = Color.Lerp(backgroundColors[0], backgroundColors[1], (float)x / (width - 1));
                                break;
                            default:
                                mask[x + width * y] = backgroundColors[0];
                                break;
                        }
                        // The border pass runs after the fill so it can keep, darken or replace
                        // the background just computed.
                        mask[x + width * y] = this.ColorBorder(x, y, width, height, borderThickness, borderRadius, borderShadow, mask[x + width * y], borderColors, initialShadowIntensity, finalShadowIntensity);
                    }
                }
                tex.SetData<Color>(mask);
                return tex;
            }
        }

        /// <summary>
        /// Classifies one pixel by its distance from the inner rectangle inset by thickness plus
        /// radius: up to radius + 1 it keeps the background, up to radius + thickness + 1 it
        /// becomes border, beyond that transparent, and a band of borderShadow pixels inside the
        /// border is darkened. With thickness 12 and radius 15 on a 100×100 box, (5, 50) lies 22 px
        /// from (27, 50) and becomes border, while (0, 0) lies about 38 px from the corner (27, 27)
        /// and becomes transparent.
        /// </summary>
        private Color ColorBorder(int x, int y, int width, int height, int borderThickness, int borderRadius, int borderShadow, Color initialColor, List<Color> borderColors, float initialShadowIntensity, float finalShadowIntensity)
        {
            // This rectangle is the middle of the texture, surrounded by borders.
            Rectangle rect = new Rectangle(borderThickness + borderRadius, borderThickness + borderRadius, width - (2 * (borderThickness + borderRadius)), height - (2 * (borderThickness + borderRadius)));

            // If the X and Y coordinates are within said rectangle, the color selected is the specified background color.
            if (rect.Contains(x, y))
                return initialColor;

            // Otherwise, we need to dig a little deeper.
            // Set up a target point for our xy coordinates
            Vector2 target = Vector2.Zero;
            Vector2 pen = new Vector2(x, y);
            
            // This checks to see if the X coordinate is less than the starting point of the border + the border radius.
            if (x < borderThickness + borderRadius)
            {
                // If this is the case, we're in the left third of the image.

                // If the Y pixel is above the border plus the radius, we're in the upper left corner of the image
                if (y < borderRadius + borderThickness)
                    target = new Vector2(borderRadius + borderThickness, borderRadius + borderThickness);


                // The next section repeats this pattern for the bottom left corner, where the Y axis
                // becomes the height of the image minus the border Radius plus border thickness.
                else if (y > height - (borderRadius + borderThickness))
                    target = new Vector2(borderRadius + borderThickness, height - (borderRadius + borderThickness));

                // Finally, if the Y coordinates are within the borders, but the X coordinates are within
                // the radius distance, we're in the middle left. In that case...
                else
                    target = new Vector2(borderRadius + borderThickness, y);
            }
            // Repeat the pattern for the middle and right top corners.
            else if (x > width - (borderRadius + borderThickness))
            {
                if (y < borderRadius + borderThickness)
                    target = new Vector2(width - (borderRadius + borderThickness), borderRadius + borderThickness);

                // bottom right corner
                else if (y > height - (borderRadius + borderThickness))
                    target = new Vector2(width - (borderRadius + borderThickness), height - (borderRadius + borderThickness));

                // Middle right
                else
                    target = new Vector2(width - (borderRadius + borderThickness), y);
            }
            // Top Middle
            else if (y < borderRadius + borderThickness)
            {
                target = new Vector2(x, borderRadius + borderThickness);
            }
            // Bottom middle
            else if (y > height - (borderRadius + borderThickness))
            {
                target = new Vector2(x, height - (borderRadius + borderThickness));
            }


            // The target stays zero only when no branch matched, and such pixels keep the
            // background.
            if (!target.Equals(Vector2.Zero))
            {
                // Get the distance between our target and the supplied x and y coordinates, and store it.
                float dist = Vector2.Distance(pen, target);

                // Outside the rounded border the pixel is transparent.
                if (dist > borderRadius + borderThickness + 1)
                    return Color.Transparent;

                // Innermost circle is the background, next layer out is the border.

                // If the distance is beyond the sphere of the corner plus the border, we're dealing in pixels outside it.
                if (dist > borderRadius + 1)
                {
                    // Three or more border colours form a gradient across the thickness, colour 2
                    // at the inner edge through colour 1 to colour 0 at the outer edge; one or two
                    // colours use colour 0 flat.
                    if (borderColors.Count > 2)
                    {
                        float normalized = dist - borderRadius;
                        if (normalized < borderThickness / 2)
                            return Color.Lerp(borderColors[2], borderColors[1], (float)(normalized / (borderThickness / 2d)));
                        else
                            return Color.Lerp(borderColors[1], borderColors[0], (float)((normalized - borderThickness / 2d) / (borderThickness / 2d)));
                    }
                    else if (borderColors.Count > 0)
                        return borderColors[0];
                }
                else if (dist > borderRadius - borderShadow + 1)
                {
                    // Reachable only for a positive borderShadow, because otherwise this bound is
                    // at least the border test above, so the division never sees zero; intensity
                    // runs from about finalShadowIntensity at the band's inner edge to
                    // initialShadowIntensity at the border.
                    float normalized01 = (dist - (borderRadius - borderShadow)) / borderShadow;
                    float shadowAmplitude = initialShadowIntensity - finalShadowIntensity;
                    return this.DarkenColor(initialColor, shadowAmplitude * normalized01 + finalShadowIntensity);
                }
            }

            return initialColor;
        }
        /// <summary>
        /// Blends toward black: intensity 0 leaves the colour unchanged, 1 gives black, 0.5 lands
        /// halfway.
        /// </summary>
        private Color DarkenColor(Color color, float shadowIntensity)
        {
            return Color.Lerp(color, Color.Black, shadowIntensity);
        }
    }
}
