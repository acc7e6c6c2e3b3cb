/*
 * Plain data holders: a map start position, and an island port's upgrade attack kept as a string.
 */
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace At
{
    public class MapStartPosition
    {
        public int X;
        public int Y;
    }

    public class MapIslandPort
    {
        public string UpgradeAttack;
    }
}
