/*
 * Loads game settings from an XML file into one static field that the rest of the program reads,
 * then turns the per-level upgrade prices into lists indexed by level. Any failure while reading,
 * deserializing or building the lists replaces the whole object with a default Settings, so a
 * half-filled result is never kept. LoadFromXml must run before anything reads Global.Settings or
 * the price tables.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace At
{
	public class Global
	{
		/// <summary>
		/// Null until LoadFromXml runs, and never null afterwards, because the failure path assigns
		/// a new instance.
		/// </summary>
		public static Settings Settings;
		public static void LoadFromXml(string path)
		{
			try {
				XmlSerializer s = Helpers.CreateXmlSerializer(typeof(Settings));
				using FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read);
				// If the file holds some other type, the as cast yields null, the next line
				// throws, and control goes to the fallback.
				Settings = s.Deserialize(fs) as Settings;
				Settings.SpeedUpgradePricesTable = new List<int>();
				Settings.SpeedUpgradePricesTable.Add(Settings.SpeedUpgradePrices.Level1);
				Settings.SpeedUpgradePricesTable.Add(Settings.SpeedUpgradePrices.Level2);
				Settings.SpeedUpgradePricesTable.Add(Settings.SpeedUpgradePrices.Level3);
				Settings.SpeedUpgradePricesTable.Add(Settings.SpeedUpgradePrices.Level4);
				Settings.SpeedUpgradePricesTable.Add(Settings.SpeedUpgradePrices.Level5);
				Settings.SpeedUpgradePricesTable.Add(Settings.SpeedUpgradePrices.Level6);
				Settings.SpeedUpgradePricesTable.Add(Settings.SpeedUpgradePrices.Level7);
				// Speed levels 1 to 7 are always listed, and levels 8 to 10 only when positive. A
				// skipped level shortens the list instead of leaving a gap: Level8 = 0 and Level9
				// = 500 give eight entries, with 500 at index 7.
				if(Settings.SpeedUpgradePrices.Level8 > 0) {
					Settings.SpeedUpgradePricesTable.Add(Settings.SpeedUpgradePrices.Level8);
				}
				if(Settings.SpeedUpgradePrices.Level9 > 0) {
					Settings.SpeedUpgradePricesTable.Add(Settings.SpeedUpgradePrices.Level9);
				}
				if(Settings.SpeedUpgradePrices.Level10 > 0) {
					Settings.SpeedUpgradePricesTable.Add(Settings.SpeedUpgradePrices.Level10);
				}
				Settings.AttackUpgradePricesTable = new List<int>();
				Settings.AttackUpgradePricesTable.Add(Settings.AttackUpgradePrices.Level1);
				Settings.AttackUpgradePricesTable.Add(Settings.AttackUpgradePrices.Level2);
				Settings.AttackUpgradePricesTable.Add(Settings.AttackUpgradePrices.Level3);
				Settings.AttackUpgradePricesTable.Add(Settings.AttackUpgradePrices.Level4);
				Settings.AttackUpgradePricesTable.Add(Settings.AttackUpgradePrices.Level5);
				Settings.AttackUpgradePricesTable.Add(Settings.AttackUpgradePrices.Level6);
				// Attack levels 1 to 6 are always listed and 7 to 10 only when positive, so this
				// table holds six to ten prices.
				if(Settings.AttackUpgradePrices.Level7 > 0) {
					Settings.AttackUpgradePricesTable.Add(Settings.AttackUpgradePrices.Level7);
				}
				if(Settings.AttackUpgradePrices.Level8 > 0) {
					Settings.AttackUpgradePricesTable.Add(Settings.AttackUpgradePrices.Level8);
				}
				if(Settings.AttackUpgradePrices.Level9 > 0) {
					Settings.AttackUpgradePricesTable.Add(Settings.AttackUpgradePrices.Level9);
				}
				if(Settings.AttackUpgradePrices.Level10 > 0) {
					Settings.AttackUpgradePricesTable.Add(Settings.AttackUpgradePrices.Level10);
				}
				// Cargo keeps all ten levels, zeros included.
				Settings.CargoUpgradePricesTable = new List<int>();
				Settings.CargoUpgradePricesTable.Add(Settings.CargoUpgradePrices.Level1);
				Settings.CargoUpgradePricesTable.Add(Settings.CargoUpgradePrices.Level2);
				Settings.CargoUpgradePricesTable.Add(Settings.CargoUpgradePrices.Level3);
				Settings.CargoUpgradePricesTable.Add(Settings.CargoUpgradePrices.Level4);
				Settings.CargoUpgradePricesTable.Add(Settings.CargoUpgradePrices.Level5);
				Settings.CargoUpgradePricesTable.Add(Settings.CargoUpgradePrices.Level6);
				Settings.CargoUpgradePricesTable.Add(Settings.CargoUpgradePrices.Level7);
				Settings.CargoUpgradePricesTable.Add(Settings.CargoUpgradePrices.Level8);
				Settings.CargoUpgradePricesTable.Add(Settings.CargoUpgradePrices.Level9);
				Settings.CargoUpgradePricesTable.Add(Settings.CargoUpgradePrices.Level10);
			} catch(Exception) {
				// This path assigns none of the three price tables.
				Settings = new Settings();
			}
		}
	}
}
