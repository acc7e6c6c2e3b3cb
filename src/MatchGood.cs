namespace At
{
	/// <summary>
	/// Explicit values stay contiguous from 0, so Count equals their number.
	/// </summary>
	public enum MatchGood {
        Tea = 0,
        Spice = 1,
        Fruit = 2,
		Count = 3, //number of normal goods, average goods with same id should be at the end of this enum
	};
}
