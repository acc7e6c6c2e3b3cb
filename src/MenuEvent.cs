/*
 * Callback type that receives the id string of a changed item.
 */
namespace At
{
	public delegate void MenuEvent(string changed_item_id);
}
