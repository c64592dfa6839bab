/*
 * Base for every screen: it holds the owning game and declares the content loading, per-frame
 * update and draw, and the enter and leave hooks each screen supplies.
 */
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework;
using monoRensaRiaClient;
using Microsoft.Xna.Framework.Graphics;

namespace monoRensaRiaClient.Screens {
	public abstract class Screen {
		protected monoRensaRiaClient game;

		public abstract void LoadContent(ContentManager Content);
		public abstract void Update(GameTime gameTime);
		public abstract void Draw (SpriteBatch pSpriteBatch, GameTime gameTime);

		public Screen(monoRensaRiaClient pGame) {
			
			this.game = pGame;
		}

		public abstract void enterScreen();
		public abstract void leaveScreen();

	}
}
