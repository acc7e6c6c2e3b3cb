/*
 * Text color choices; Count comes after the last one and equals their number.
 */
namespace At
{
	public enum TextColor {
		Normal,
		Grey,
		Disabled,
		TradeActive,
		TradeUnable,
		CardNumber,
		Ruler,
		AcceptedQuest,
		AcceptedQuestGrey,
		TutorialTextColor,
		Count
	};
}
