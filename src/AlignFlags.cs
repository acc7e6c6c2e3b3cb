/*
 * Bit flags for alignment, scaling, text wrapping and mirroring, combined with OR; NoAlign means
 * none are set.
 */
using System;

namespace At
{
	[Flags]
	public enum AlignFlags
	{
		NoAlign				= 0,
		Left				= 1 << 0,
		Right				= 1 << 1,
		HCenter				= 1 << 2,

		Top					= 1 << 3,
		Bottom				= 1 << 4,
		VCenter				= 1 << 5,

		FillKeepRatio		= 1 << 6,
		Fill				= 1 << 7,

		WrapText			= 1 << 8,

		HMirror				= 1 << 9,
		VMirror				= 1 << 10,
	};
}
