/*
 * Command identifiers stored as single bytes, each with an explicit value.
 */
namespace At
{
	public enum NetworkCommand : byte {
		//client-server
		MAP_INFO = 100,
		LOBBY_PLAYER_CLASS_CHANGE = 101,
	};
}
