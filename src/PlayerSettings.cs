/*
 * Loads and saves the player's volumes and finished map and difficulty pairs as XML in the roaming
 * application-data folder, and falls back to defaults when loading fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace At
{
	// The player's own settings, kept in the user's config folder across runs.
	public class PlayerSettings
	{
		public float MusicVolume = 0.8f;
		public float SoundVolume = 0.8f;
		/// <summary>
		/// Each entry is written as its own "Finished" element, with no element wrapping the list.
		/// </summary>
		[XmlElement("Finished")]
		public List<string> FinishedMaps = new List<string>();

		public static string FilePath
		{
			get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "AncientTrader", "PlayerSettings.xml"); }
		}

		public void FinishMap(int map, int diff)
		{
			if (!IsMapFinished(map, diff))
				FinishedMaps.Add(map + ":" + diff);
		}

		public bool IsMapFinished(int map, int diff)
		{
			return FinishedMaps.Contains(map + ":" + diff);
		}

		public static PlayerSettings Load()
		{
			try
			{
				using (FileStream fs = new FileStream(FilePath, FileMode.Open, FileAccess.Read))
					return Helpers.CreateXmlSerializer(typeof(PlayerSettings)).Deserialize(fs) as PlayerSettings;
			}
			catch (Exception)
			{
				// Any failure, such as a missing file or bad XML, gives default settings. A file
				// that deserializes to another type gives null through the as cast.
				return new PlayerSettings();
			}
		}

		public void Save()
		{
			Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
			// FileMode.Create replaces any earlier file.
			using (FileStream fs = new FileStream(FilePath, FileMode.Create, FileAccess.Write))
				Helpers.CreateXmlSerializer(typeof(PlayerSettings)).Serialize(fs, this);
		}
	}
}
