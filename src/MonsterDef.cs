/*
 * Holds one monster definition read by XmlSerializer; each repeated Card element adds one string
 * to Cards.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace At
{
	public class MonsterDef
	{
		[XmlAttribute("Name")]
		public string Name;
    public string Avatar;
    public string Icon;
    public string FightIcon;
    public int MinLevel;
    public int MaxLevel;
    [XmlElement("Card")]
    public List<string> Cards;

	}
}
