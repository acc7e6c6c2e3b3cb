namespace At
{
	/// <summary>
	/// Byte-backed, so at most 256 effects fit.
	/// </summary>
	public enum SpriteEffect : byte {
		Normal, //copy source alpha channel
		NormalClipped,
		NormalText, //specific for text (whole source is used for alpha channel)
		Overlay, //glary way, which means color is maximized not added
		Darken, //multiply by tint, make darker
		Multiply,
		HardLight, //multiply by 1-tint, lier version of Multiply
		Saturate, //(-1..1)*(r,g,b)+(1,1,1)
		BlurSaturate, //(-1..1)*(r,g,b)+(1,1,1) for multiple pixels
		VanishCard,
		MinimapTile,
	};
}
