/*
 * Describes a set of maps as plain public-field classes that XmlSerializer fills from an XML file
 * whose root element is Maps, where each Map element becomes one MapTemplate.
 * MapTemplates.LoadFromXMLFile is the entry point: it opens the file and deserializes the whole
 * tree in one call. Lists marked with XmlElement are read from repeated sibling elements of that
 * name, with no wrapping element around them. AiPlayerInit also has its own binary form, separate
 * from the XML.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace At
{
    public class MapTemplateIsland
    {
        public string Name;
        public int X, Y;

        [XmlElement("Port")]
        public List<MapIslandPort> Port;
    }

    public class MapTemplateArtefact
    {
        public string Port;
        public int Artefact;
    }

    public class AiPlayerInit
    {
        /// <summary>
        /// Writes only MoneyMultiplier, as a 4-byte float. ReadFrom must consume the same bytes in
        /// the same order, so any new field has to be added to both methods at the same position.
        /// </summary>
        public void WriteTo(BinaryWriter w)
        {
            w.Write(MoneyMultiplier);
        }

        public void ReadFrom(BinaryReader r)
        {
            MoneyMultiplier = r.ReadSingle();
        }

        /// <summary>
        /// XmlSerializer runs this constructor before it sets any members, so an AiInit element
        /// with no MoneyMultiplier child keeps 1.0.
        /// </summary>
        public AiPlayerInit()
        {
            MoneyMultiplier = 1.0f;
        }

        public float MoneyMultiplier;
    }


    public class MapTemplate
    {
        /// <summary>
        /// Read from an attribute on the Map element, not from a child element.
        /// </summary>
        [XmlAttribute("Name")]
        public string Name;

        public string Size;
        public int Width;
        public int Height;

        [XmlElement("AiInit")]
        public List<AiPlayerInit> AiInit;

        [XmlElement("StartPosition")]
        public List<MapStartPosition> StartPositions;

        [XmlElement("Island")]
        public List<MapTemplateIsland> Island;

        /// <summary>
        /// These -1 defaults remain whenever the matching element is missing from the map, because
        /// the serializer only overwrites members present in the XML.
        /// </summary>
        public int PickupMaxCount = -1;
        public int MonsterMaxCount = -1;
        public int QuestMaxCount = -1;

        public int FruitResourceCenterX;
        public int FruitResourceCenterY;
        public int TeaResourceCenterX;
        public int TeaResourceCenterY;
        public int SpiceResourceCenterX;
        public int SpiceResourceCenterY;

        public int RandomSeed;

        /// <summary>
        /// Also stays -1 when the map does not give a value.
        /// </summary>
        public int OverridePlayerMoney = -1;

        // the map's WinningCondition: FinalMonster, VisitAllPorts, KillAllMonsters, FinishQuests (GoalValue quests), Wealth (GoalValue wealth) or Money (after GoalValue turns)
        public string Goal = "FinalMonster";
        public int GoalValue;

        [XmlElement("Artefact")]
        public List<MapTemplateArtefact> Artefacts;

        [XmlElement("WanderMonster")]
        public List<MapTemplateWanderMonster> WanderMonsters;
        [XmlElement("GuardMonster")]
        public List<MapTemplateGuardMonster> GuardMonsters;

        [XmlElement("FightQuest")]
        public List<MapTemplateQuestFight> FightQuests;
        [XmlElement("ExploreQuest")]
        public List<MapTemplateQuestExplore> ExploreQuests;

        [XmlElement("Pickup")]
        public List<MapTemplatePickup> Pickups;


        public MapTemplate()
        {
            Artefacts = new List<MapTemplateArtefact>();

            WanderMonsters = new List<MapTemplateWanderMonster>();
            GuardMonsters = new List<MapTemplateGuardMonster>();
            FightQuests = new List<MapTemplateQuestFight>();
            ExploreQuests = new List<MapTemplateQuestExplore>();

            Pickups = new List<MapTemplatePickup>();
        }
    }


    public class MapTemplatePickup
    {
        public int X;
        public int Y;
        public Pickup.Type Type;
    }



    public class MapTemplateWanderMonster
    {
        public string Name;
        public int X;
        public int Y;
        public int Level;
        public int AttackRadius;
        public int WanderTurns;
    }
    public class MapTemplateGuardMonster
    {
        public string Name;
        public int X;
        public int Y;
        public int Level;
        public int AttackRadius;
        public int GuardX;
        public int GuardY;
        public int GuardRadius;
    }
    public class MapTemplateQuestFight
    {
        public int Level;
        public string TargetPort;
    }

    public class MapTemplateQuestExplore
    {
        public int Level;
        public string TargetPort;
    }

    [XmlRoot("Maps")]
    public class MapTemplates
    {
        [XmlElement("Map")]
        public List<MapTemplate> Map;

        public static MapTemplates LoadFromXMLFile(string path)
        {
            var s = Helpers.CreateXmlSerializer(typeof(MapTemplates));

            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                var settings = new XmlReaderSettings();
                // With the resolver cleared, the reader does not fetch external DTDs or entities
                // that the file refers to.
                settings.XmlResolver = null;
                using (var reader = XmlReader.Create(fs, settings))
                {
                    // The using blocks close the reader and the file stream whether
                    // deserialization returns or throws. Malformed XML surfaces as an exception
                    // from Deserialize.
                    return s.Deserialize(reader) as MapTemplates;
                }
            }
        }

    }
}
