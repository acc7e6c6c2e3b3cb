// Stand-in for XNA 4's Microsoft.Xna.Framework.GamerServices (Xbox LIVE sign-in), which MonoGame
// does not have: nobody is ever signed in, so SignedInGamers[index] is null.
namespace Microsoft.Xna.Framework.GamerServices
{
	public class SignedInGamer
	{
		public string Gamertag { get; private set; }

		public static SignedInGamerCollection SignedInGamers = new SignedInGamerCollection();
	}

	public class SignedInGamerCollection
	{
		public SignedInGamer this[PlayerIndex index] { get { return null; } }
	}
}
