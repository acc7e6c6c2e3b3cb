/*
 * Predicate type that takes a Player and returns a bool.
 */
namespace At
{
	public delegate bool PlayerAcceptable(Player p);
}
