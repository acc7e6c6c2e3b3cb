/*
 * Six reference modes: Min, Max and Center, each with a Rel variant.
 */
namespace At
{
	public enum ScreenIconRef {
		Min,
		Max,
		Center,
		MinRel,
		MaxRel,
		CenterRel
	};
}
