/*
 * Keeps the current and previous keyboard snapshots, so a press or release shows up as a change
 * between two frames; Update moves the current snapshot into the previous one before reading a new
 * one.
 */
using Microsoft.Xna.Framework.Input;

namespace At

{
public class AtKeyboard 
{
	KeyboardState ks = new KeyboardState();
	KeyboardState old_ks = new KeyboardState();
	public bool KeyReleased(Keys k)
	{
		return (ks.IsKeyUp(k) && old_ks.IsKeyDown(k));
	}

	public bool KeyPressed(Keys k)
	{
		return (ks.IsKeyDown(k) && old_ks.IsKeyUp(k));
	}

	public bool KeyUp(Keys k)
	{
		return ks.IsKeyUp(k);
	}

	public bool KeyDown(Keys k)
	{
		return ks.IsKeyDown(k);
	}

	public void Clear()
	{
		old_ks = ks = new KeyboardState();
	}

	public void Update()
	{
		old_ks = ks;
		ks = Keyboard.GetState();
	}
}

}
