/*
 * Holds one card definition read by XmlSerializer, with Name taken from an XML attribute.
 */
using System;
using System.Xml.Serialization;

namespace At
{
	public class CardDef
	{
		[XmlAttribute("Name")]
		public string Name;
		public string Icon;
		public string Sound;
		public AttackType Type;
	}
}
