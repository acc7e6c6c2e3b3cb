using System.IO;

namespace At
{
	public class Log
	{
		private const string LogFileName = "Log.txt";
		static StreamWriter out_file;
		static Log() {
		}

		public static void Out(string fmt, params object [] args) {
		}

		public static void Out(string str) {
		}
	}
}
