/*
 * Describes UI screen layouts loaded from XML: regions, text regions and icons. Each one gives two
 * corner coordinates relative to a parent rectangle. ScreenCoordMath turns one coordinate and its
 * reference mode into an absolute position. BaseRegion.GetRectangle applies that to both corners,
 * first resolving any named parent region through the screen's name dictionary so regions can
 * nest. Screen.LoadFromXMLFile deserializes a screen, drops entries for other platforms and builds
 * that dictionary, which is not part of the XML.
 */
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace At
{
    public class ScreenCoordMath
    {
        /// <summary>
        /// Example with cmin 100, cmax 300 and cvalue 25: Min gives 125, Max gives 275, MinRel
        /// gives 150, MaxRel gives 250, Center gives 225 and CenterRel gives 250. Rel modes read
        /// cvalue as a percentage of the span. Any other mode returns cmin.
        /// </summary>
        public static float ComputeCoord(float cmin, float cmax, float cvalue, ScreenIconRef r)
        {
            float pos = cmin;

            switch (r)
            {
                case ScreenIconRef.Min:
                    pos = cmin + cvalue;
                    break;
                case ScreenIconRef.Max:
                    pos = cmax - cvalue;
                    break;
                case ScreenIconRef.MinRel:
                    pos = cmin + (cmax - cmin) * (cvalue * 0.01f);
                    break;
                case ScreenIconRef.MaxRel:
                    pos = cmax - (cmax - cmin) * (cvalue * 0.01f);
                    break;
                case ScreenIconRef.Center:
                    pos = cmin + (cmax - cmin) * 0.5f + cvalue;
                    break;
                case ScreenIconRef.CenterRel:
                    pos = cmin + (cmax - cmin) * (0.5f + cvalue * 0.01f);
                    break;
            }

            return pos;
        }
    }

    public class BaseRegion
    {
        [XmlAttribute("Condition")]
        public string Condition;

        [XmlAttribute("Platform")]
        public string Platform = "";

        /// <summary>
        /// With the MinRel defaults, the corners run from 0% to 100%, which covers the whole
        /// parent.
        /// </summary>
        public float X1 = 0, X2 = 100;
        public ScreenIconRef X1Ref = ScreenIconRef.MinRel, X2Ref = ScreenIconRef.MinRel;
        public float Y1 = 0, Y2 = 100;
        public ScreenIconRef Y1Ref = ScreenIconRef.MinRel, Y2Ref = ScreenIconRef.MinRel;

        public string ParentRegion;

        public FRectangle GetRectangle(Vector2 parent_pos, Vector2 parent_size, Screen scr)
        {
            // The named parent's rectangle is computed recursively from the same incoming bounds
            // and then replaces them, so the corners below are relative to that parent.
            if (!string.IsNullOrEmpty(ParentRegion))
            {
                var parent_reg = scr.GetRegion(ParentRegion);
                var parent_rect = parent_reg.GetRectangle(parent_pos, parent_size, scr);

                parent_pos = new Vector2(parent_rect.X, parent_rect.Y);
                parent_size = new Vector2(parent_rect.Width, parent_rect.Height);
            }

            float ax = ScreenCoordMath.ComputeCoord(parent_pos.X, parent_pos.X + parent_size.X, X1, X1Ref);
            float bx = ScreenCoordMath.ComputeCoord(parent_pos.X, parent_pos.X + parent_size.X, X2, X2Ref);

            float ay = ScreenCoordMath.ComputeCoord(parent_pos.Y, parent_pos.Y + parent_size.Y, Y1, Y1Ref);
            float by = ScreenCoordMath.ComputeCoord(parent_pos.Y, parent_pos.Y + parent_size.Y, Y2, Y2Ref);

            // Width and height are signed differences, so X2 placed left of X1 gives a negative
            // width.
            return new FRectangle(ax, ay, bx - ax, by - ay);
        }
    }

    public class ScreenIcon : BaseRegion
    {
        public ScreenIcon()
        {
            IconName = "default";
        }

        [XmlElement("Name")]
        public string IconName;

        [XmlAttribute("RegionName")]
        public string RegionName;
    }

    public class Region : BaseRegion
    {
        public Region()
        {
            ShowFrame = false;
        }

        [XmlAttribute("Name")]
        public string Name;

        [XmlAttribute("ShowFrame")]
        public bool ShowFrame;
    }

    public class TextRegion : Region
    {
        public TextRegion()
        {
            Align1 = AlignFlags.HCenter;
            Align2 = AlignFlags.VCenter;
            Align3 = 0;
            Color = TextColor.Normal;
            ShadowX = 2;
            ShadowY = 2;
            Scale = 1;
            Font = 0;
        }

        [XmlAttribute("Id")]
        public string Id;

        public AlignFlags Align1;
        public AlignFlags Align2;
        public AlignFlags Align3;
        public TextColor Color;
        public float Scale;

        public int ShadowX;
        public int ShadowY;
        public int Font;
    }

    public class Screen
    {
        [XmlAttribute("Name")]
        public string Name;

        /// <summary>
        /// Defaults to fully transparent black.
        /// </summary>
        [XmlElement("EraseColor")]
        public Color EraseColor = new Color(0, 0, 0, 0);

        [XmlElement("Icon")]
        public List<ScreenIcon> IconList;

        [XmlElement("Region")]
        public List<Region> RegionList;

        [XmlElement("Text")]
        public List<TextRegion> TextRegionList;

        /// <summary>
        /// Not read from XML; the loaders fill it after deserializing.
        /// </summary>
        [XmlIgnore]
        public Dictionary<string, BaseRegion> RegionDict = new Dictionary<string, BaseRegion>();

        public BaseRegion GetRegion(string name)
        {
            // Returns null for an unknown name instead of throwing.
            if (!RegionDict.ContainsKey(name))
                return null;

            return RegionDict[name];
        }

        public Screen()
        {
            TextRegionList = new List<TextRegion>();
            RegionList = new List<Region>();
            IconList = new List<ScreenIcon>();
        }

        /// <summary>
        /// Returns true, meaning the entry is removed, for any non-empty platform other than "pc".
        /// Entries with no platform are kept.
        /// </summary>
        public static bool RemoveByPlatform(string platform)
        {
            if (string.IsNullOrEmpty(platform))
                return false;

            if (platform == "pc")
                return false;

            return true;
        }

        public static Screen LoadFromXMLFile(string path)
        {
            Log.Out("Screen.LoadFromXMLFile: " + path + "\n");

            var x_ser = Helpers.CreateXmlSerializer(typeof(Screen));
            using var fio = new FileStream(path, FileMode.Open, FileAccess.Read);
            var scr = x_ser.Deserialize(fio) as Screen;

            // Filtering runs before the dictionary is filled, so removed entries cannot be found
            // by name.
            scr.RegionList.RemoveAll(r => RemoveByPlatform(r.Platform));
            scr.TextRegionList.RemoveAll(r => RemoveByPlatform(r.Platform));
            scr.IconList.RemoveAll(r => RemoveByPlatform(r.Platform));

            // A later entry with the same name overwrites an earlier one. Text regions and icons
            // are added after plain regions, so they win on name clashes.
            foreach (var r in scr.RegionList)
            {
                scr.RegionDict[r.Name] = r;
            }

            foreach (var tr in scr.TextRegionList)
            {
                if (tr.Name != null)
                {
                    scr.RegionDict[tr.Name] = tr;
                }
            }

            foreach (var si in scr.IconList)
            {
                // Icons are keyed by RegionName, not by IconName, and only when it is set.
                if (si.RegionName != null) scr.RegionDict[si.RegionName] = si;
            }

            return scr;
        }
    }

    [XmlRoot("Screens")]
    public class Screens
    {
        [XmlElement("Screen")]
        public List<Screen> ScreenList;

        /// <summary>
        /// Unlike Screen.LoadFromXMLFile, this loader does no platform filtering.
        /// </summary>
        public static Screens LoadFromXMLFile(string path)
        {
            var x_ser = Helpers.CreateXmlSerializer(typeof(Screens));
            using var fio = new FileStream(path, FileMode.Open, FileAccess.Read);
            var scr = x_ser.Deserialize(fio) as Screens;

            foreach (var s in scr.ScreenList)
            {
                // Only RegionList entries are registered here; text regions and icons are not
                // added to the dictionary.
                foreach (var r in s.RegionList)
                {
                    s.RegionDict[r.Name] = r;
                }
            }

            return scr;
        }
    }
}
