/*
 * Base for the game's control modes: it holds the game and a name, and AtGame calls Enter, Update,
 * Draw and Leave on the current one.
 */
using Microsoft.Xna.Framework;

namespace At
{
	public class ControlMode
	{
		public string Name;
		protected AtGame game;

		public ControlMode(AtGame g, string name)
		{
			game = g;
			Name = name;
		}

		public virtual void Update(GameTime gameTime)
		{
		}

		public virtual void Draw(GameTime gameTime)
		{
		}

		public virtual void Enter(GameTime gameTime)
		{
		}

		public virtual void Leave(GameTime gameTime)
		{
		}
	}
}
