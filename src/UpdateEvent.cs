/*
 * Callback type that receives the XNA frame timing as a GameTime.
 */
using Microsoft.Xna.Framework;

namespace At
{
	public delegate void UpdateEvent(GameTime gt);
}
