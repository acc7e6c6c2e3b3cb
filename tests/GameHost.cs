using System;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace At.Tests
{
	// One game for all tests (it needs a display: run under xvfb-run), with the player's files in a
	// folder of its own, and the mouse of a player: press and release over a point of the virtual screen.
	public static class GameHost
	{
		static AtGame game;
		public static ControlMode FirstMode;

		public static AtGame Game
		{
			get
			{
				if (game == null)
				{
					// The process id in the folder name keeps two test runs at once out of each
					// other's files.
					string home = Path.Combine(Path.GetTempPath(), "at-tests-" + Environment.ProcessId);
					Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
					Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
					game = new AtGame();
					// One frame builds the first control mode, which FirstMode keeps for tests
					// that need the start screen.
					game.RunOneFrame();
					FirstMode = game.CurrentControlMode;
				}
				return game;
			}
		}

		public static void Frames(int n)
		{
			for (int i = 0; i < n; i++)
				Game.RunOneFrame();
		}

		public static void Update()
		{
			// Elapsed time is zero, so only RealTime moves the game's clock here.
			Game.CurrentControlMode.Update(new GameTime(TimeSpan.FromSeconds(Game.RealTime), TimeSpan.Zero));
		}

		// Draws a frame (so that its buttons exist), then moves to (x, y) of the virtual screen and clicks there.
		public static void Click(float x, float y)
		{
			Frames(1);
			ClickNow(x, y);
		}

		public static void ClickNow(float x, float y)
		{
			// The virtual screen is 1080 high and scales to the back buffer, e.g. a 720 buffer
			// gives s = 2/3 and x = 960 becomes 640.
			float s = Game.GraphicsDevice.PresentationParameters.BackBufferHeight / 1080f;
			int px = (int)Math.Round(x * s), py = (int)Math.Round(y * s);
			// A released state and an Update first, so the press that follows is a change. Press
			// and release then both come before the next Update.
			Game.UpdateInput(new MouseState(px, py, 0, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
			Update();
			Game.UpdateInput(new MouseState(px, py, 0, ButtonState.Pressed, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
			Game.UpdateInput(new MouseState(px, py, 0, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
			Update();
		}

		public static FRectangle Region(string screen, string region)
		{
			Screen scr = Game.GetScreen(screen);
			return scr.GetRegion(region).GetRectangle(Vector2.Zero, Game.GetVirtualScreenSize(), scr);
		}

		public static void ClickRegion(string screen, string region)
		{
			FRectangle r = Region(screen, region);
			Click(r.X + r.Width / 2, r.Y + r.Height / 2);
		}

		public static MainMenu ToMainMenu()
		{
			Game.SwitchControlMode("MainMenu");
			MainMenu mm = Game.GetControlMode("MainMenu") as MainMenu;
			// Back to the root menu, so a menu left open by an earlier test doesn't hide the items
			// looked for.
			mm.cur_menu = mm.root_menu;
			return mm;
		}

		// Clicks a map tile where the game view shows it.
		public static void ClickTile(int x, int y)
		{
			Frames(1);
			GameControlMode gcm = Game.GetGameControlMode();
			int b = Game.match.MapBorder;
			// Tiles are 128 virtual pixels and map coordinates leave out the border of b tiles;
			// +64 hits the centre. With b = 2 and view_x = 0, tile x = 0 gives 385 + 256 + 64 =
			// 705.
			ClickNow((float)(385 + (x + b) * 128 - gcm.view_x + 64), (float)((y + b) * 128 - gcm.view_y + 64));
		}

		// Lets match time pass (ship moves, fight animations, the other players' turns) until cond holds.
		public static bool Play(Func<bool> cond, int max = 400)
		{
			for (int i = 0; i < max; i++)
			{
				if (cond())
					return true;
				// Each step is 0.25 s of match time, so the default 400 steps allow 100 s.
				Game.match.Update(0.25);
			}
			// One last check after the final step.
			return cond();
		}

		// Runs frames until cond holds (at most max frames); false when it never did.
		public static bool RunUntil(Func<bool> cond, int max = 600)
		{
			for (int i = 0; i < max; i++)
			{
				if (cond())
					return true;
				Game.RunOneFrame();
			}
			return cond();
		}

		// Starts a match on the new-game menu's map and difficulty, as its Start entry does.
		public static Match StartMatch(int map, int difficulty = 0)
		{
			MainMenu mm = ToMainMenu();
			Match m = mm.StartGame(map, difficulty);
			Game.SwitchControlMode("GameControlMode");
			CloseMessages();
			return m;
		}

		public static int MapIndex(string name)
		{
			// -1 when no template has that name.
			return (Game.GetControlMode("MainMenu") as MainMenu).GameMaps.FindIndex(t => t.Name == name);
		}

		// Closes the messages shown to the player with their OK button.
		public static void CloseMessages()
		{
			Frames(2);
			// At most 20 clicks, so a message that doesn't close can't loop forever. The first
			// message is always the one closed.
			for (int i = 0; i < 20 && Game.match.PlayerMessages.Count > 0; i++)
				ClickRegion(Game.match.PlayerMessages[0].big ? "PlayerControlMessageBig" : "PlayerControlMessage", "ButtonOk");
			Game.ClearMouseState();
		}

		// Clicks the main menu's item with this text.
		public static void ClickMenuItem(string text)
		{
			MainMenu mm = Game.GetControlMode("MainMenu") as MainMenu;
			int i = mm.cur_menu.menu_items.FindIndex(mi => mi.text == text);
			if (i < 0)
				throw new InvalidOperationException("no menu item " + text);
			Frames(1);
			FRectangle r = Region("MainMenu", "MenuItem" + i);
			// Clicks 4 virtual pixels inside the item's left edge, halfway down.
			Click(r.X + 4, r.Y + r.Height / 2);
		}
	}
}
