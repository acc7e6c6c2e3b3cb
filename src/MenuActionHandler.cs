/*
 * Callback type that takes no arguments and returns nothing.
 */
namespace At
{
	public delegate void MenuActionHandler();
}
