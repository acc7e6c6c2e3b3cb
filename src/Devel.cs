/*
 * Compile-time build switches; EnableLog decides whether Log opens its file.
 */
namespace At
{
	class Devel
	{
		public const bool IsTrial = true;
		public const bool Debug = false;
		public const bool Release = true;
		public const bool EnableLog = false;
		public const string BuyLink = "http://shop.example/ancient-trader/";
	}
}
