/*
 * Writes text to Log.txt, which is overwritten at startup and flushed on every write, but only
 * when Devel.EnableLog is true; otherwise Out discards everything.
 */
using System.IO;

namespace At
{
	public class Log
	{
		private const string LogFileName = "Log.txt";
		static StreamWriter out_file;
		static Log() {
			if(Devel.EnableLog) {
				out_file = new StreamWriter(LogFileName, false);
				out_file.AutoFlush = true;
			}
		}

		public static void Out(string fmt, params object [] args) {
			Out(string.Format(fmt, args));
		}

		public static void Out(string str) {
			if(out_file != null) {
				out_file.Write(str);
			}
		}
	}
}
