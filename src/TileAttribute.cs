/*
 * Per-tile bit flags combined with OR; All is 0x1F, which sets all five defined bits together.
 */
using System;

namespace At {
	[Flags]
	public enum TileAttributeFlags : byte {
		Nothing				= 0,
		Obstacle			= 1 << 0,
		Port				= 1 << 1,
		Player				= 1 << 2,
		Pickup				= 1 << 3,
		FinalMonster		= 1 << 4,
		All					= 0x1F,
	};

	public struct TileAttribute {
		public TileAttributeFlags Flags;
	}
}
