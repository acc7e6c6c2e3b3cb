/*
 * Three attack kinds, with COUNT after them serving as a loop bound.
 */
namespace At
{
	public enum  AttackType {
		STONE,
		PAPER,
		SCISSORS,
		COUNT,
	};
}
