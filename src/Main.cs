/*
 * Runs the game and disposes it on exit, and logs any escaping exception together with its inner
 * exceptions, down to at most 1000 levels.
 */
using System;

namespace At
{
	static class Program
	{
		static void Main(string[] args)
		{
			Log.Out("Start\n");

			try {
				using (AtGame game = new AtGame())
				{
					game.Run();
				}
			} catch (Exception e) {
				for(int level = 0; e != null && level < 1000; e = e.InnerException, level++) {
					Log.Out("Exception level" + level + "\n");
					Log.Out("Message:" + e.Message + "\n");
					Log.Out("StackTrace:" + e.StackTrace + "\n");
					Log.Out("\n\n");
				}
			}
		}
	}
}
