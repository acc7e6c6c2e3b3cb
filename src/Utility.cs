/*
 * Small data holders for drawing and planning. They cover a sprite placement with binary save and
 * load, a timed animation over a tiled icon texture, and a pair of ports with goods choices and a
 * per-tile price. On a TileAnimation, SetAnimation must run before GetSubTile, because it sets the
 * frame duration that GetSubTile divides by.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace At
{
    [System.Serializable]
    public class GraphicObject
    {
        public SpriteEffect Effect;
        public string Icon;

        public int X;
        public int Y;
        public int W;
        public int H;
        public Color Color;
        public float Rotation;

        public void WriteTo(BinaryWriter w)
        {
            w.Write((byte)Effect);
            w.Write(Icon);

            w.Write(X);
            w.Write(Y);
            w.Write(W);
            w.Write(H);
            // The color is stored as its packed 32-bit value and restored the same way.
            w.Write(Color.PackedValue);
            w.Write(Rotation);
        }

        public void ReadFrom(BinaryReader r)
        {
            Effect = (SpriteEffect)r.ReadByte();
            Icon = r.ReadString();

            X = r.ReadInt32();
            Y = r.ReadInt32();
            W = r.ReadInt32();
            H = r.ReadInt32();
            Color.PackedValue = r.ReadUInt32();
            Rotation = r.ReadSingle();
        }
    }

    [System.Serializable]
    public class TileAnimation
    {
        public double StartTime;
        public double Duration;
        public double FrameDuration;

        public string Icon;
        public int X;
        public int Y;
        public int TileW;
        public int TileH;

        public TileAnimation(double t)
        {
            StartTime = t;
        }

        public void GetSubTile(double t, Icon icon, out int tx, out int ty)
        {
            // Example: with FrameDuration 0.1, a 4x2 tile texture and 0.55 elapsed, the index is
            // 5, which gives ty 1 and tx 1.
            int anim_idx = (int)((t - StartTime) / FrameDuration);
            int total_num_frames = (icon.TextureTileH * icon.TextureTileW);
            // Clamping holds the last frame after the animation ends. In the 4x2 example, that is
            // index 7, at tx 3 and ty 1.
            anim_idx = Math.Min(anim_idx, total_num_frames - 1);

            // Frames run row by row, left to right.
            ty = anim_idx / icon.TextureTileW;
            tx = anim_idx - (ty * icon.TextureTileW);
        }

        public void SetAnimation(AtGame g, string icon)
        {
            FrameDuration = 0.1;
            Icon = icon;

            Icon icn = g.GetIcon(Icon);
            // Example: 8 tiles at 0.1 each give a Duration of 0.8, in the same time units as
            // StartTime.
            Duration = FrameDuration * (icn.TextureTileH * icn.TextureTileW);
        }
    }
    
    public class BestUpgradePortPair
    {
        public BestUpgradePortPair(int price, Port pa, Port pb, int ga, int gb)
        {
            PricePerTile = price;
            BestPathPortA = pa;
            BestPathPortB = pb;
            BestPathBuyGoodA = ga;
            BestPathBuyGoodB = gb;
        }

        public int PricePerTile;
        public Port BestPathPortA;
        public Port BestPathPortB;
        public int BestPathBuyGoodA;
        public int BestPathBuyGoodB;
    }
}
