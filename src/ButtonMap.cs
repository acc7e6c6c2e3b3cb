/*
 * Maps each gamepad button to one private-use character, from U+F000 upward in the order listed,
 * so a button can be embedded in a string. Each character is also paired with a short readable
 * name.
 */
using Microsoft.Xna.Framework.Input;

namespace At
{
    class ButtonStrings
    {
		public const string A = "\uF000";
		public const string B = "\uF001";
		public const string X = "\uF002";
		public const string Y = "\uF003";
		public const string Start = "\uF004";
		public const string Back = "\uF005";
		public const string DPadDown = "\uF006";
		public const string DPadLeft = "\uF007";
		public const string DPadRight = "\uF008";
		public const string DPadUp = "\uF009";
		public const string LeftShoulder = "\uF00A";
		public const string LeftStick = "\uF00B";
		public const string LeftThumbstickDown = "\uF00C";
		public const string LeftThumbstickLeft = "\uF00D";
		public const string LeftThumbstickRight = "\uF00E";
		public const string LeftThumbstickUp = "\uF00F";
		public const string BigButton = "\uF010";
		public const string LeftTrigger = "\uF011";
		public const string RightShoulder = "\uF012";
		public const string RightStick = "\uF013";
		public const string RightThumbstickDown = "\uF014";
		public const string RightThumbstickLeft = "\uF015";
		public const string RightThumbstickRight = "\uF016";
		public const string RightThumbstickUp = "\uF017";
		public const string RightTrigger = "\uF018";

		/// <summary>
		/// Holds 25 names, one per constant and in the same order, so the name at index i belongs
		/// to U+F000 + i. For example, "lb" at index 10 is LeftShoulder and "bb" at index 16 is
		/// BigButton.
		/// </summary>
		public static string[] ReadableStrings = {
			"a", "b", "x", "y", "start", "back",
			"dpdown", "dpleft", "dpright", "dpup",
			"lb", "ls", "ltdown", "ltleft", "ltright", "ltup",
			"bb", "lt", "rb", "rs", "rtdown", "rtleft", "rtright", "rtup", "rt"};
	}
}
