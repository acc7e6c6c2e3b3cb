/*
 * Holds islands and their ports, and writes them to and reads them from a binary stream in a fixed
 * field order. Each island is followed by a port count and then its ports. A Port also keeps the
 * quests currently offered there and can count those a given player has not accepted. Each
 * ReadFrom must consume fields in exactly the order its WriteTo emits them.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;

namespace At
{
    public class Island
    {
        public int X;
        public int Y;
        public string Name;
        public string Icon;
        public IslandMask Mask;

        public List<Port> Ports;

        public void WriteTo(BinaryWriter w)
        {
            w.Write(X);
            w.Write(Y);
            w.Write(Name);
            w.Write(this.Icon);

            Mask.WriteTo(w);

            // The count goes first so ReadFrom knows how many ports follow.
            w.Write(Ports.Count);
            foreach (var p in Ports)
            {
                p.WriteTo(w);
            }
        }

        public void ReadFrom(BinaryReader r)
        {
            X = r.ReadInt32();
            Y = r.ReadInt32();
            Name = r.ReadString();
            this.Icon = r.ReadString();

            // A fresh mask is created before reading, so nothing from a previous state is reused.
            Mask = new IslandMask();
            Mask.ReadFrom(r);

            int num_ports = r.ReadInt32();
            Ports = new List<Port>();

            for (int i = 0; i < num_ports; i++)
            {
                Port p = new Port();
                p.ReadFrom(r);
                Ports.Add(p);
            }
        }
    }

    public class Port
    {
        public Port()
        {
            // Starts at -1 until it is read or set.
            ArtefactInPort = -1;

            Quests = new List<Quest>();
        }

        public Island Island;

        public List<Quest>  Quests;

        public int X;
        public int Y;
        public string Name;
        public string MapName;
        public string Icon;

        public AttackType UpgradeAttack;
        public int ArtefactInPort;

        /// <summary>
        /// Holds three prices, one for each goods index 0..2, with defaults 1, 2 and 3.
        /// </summary>
        public int[] StaticGoodsPrices = new int[]{1, 2, 3};

        public int GetNumQuestsForPlayer(HumanPlayer hp)
        {
            // Counts quests that have no PlayerQuest entry for this player. A quest with no
            // acceptors at all also counts.
            return Quests.Count(q => q.Accepted.All(pq => pq.PlayerId != hp.Id));
        }

        public void WriteTo(BinaryWriter w)
        {
            w.Write(X);
            w.Write(Y);
            w.Write(Name);
            w.Write(MapName);
            w.Write(this.Icon);

            // The enum is stored as a single byte.
            w.Write((byte)UpgradeAttack);
            w.Write(ArtefactInPort);

            // Each price is stored as one byte, so only values 0..255 come back unchanged. A
            // larger value keeps only its low 8 bits.
            w.Write((byte)StaticGoodsPrices[0]);
            w.Write((byte)StaticGoodsPrices[1]);
            w.Write((byte)StaticGoodsPrices[2]);
        }

        public void ReadFrom(BinaryReader r)
        {
            X = r.ReadInt32();
            Y = r.ReadInt32();
            Name = r.ReadString();
            MapName = r.ReadString();
            this.Icon = r.ReadString();

            UpgradeAttack = (AttackType)r.ReadByte();
            ArtefactInPort = r.ReadInt32();

            StaticGoodsPrices[0] = r.ReadByte();
            StaticGoodsPrices[1] = r.ReadByte();
            StaticGoodsPrices[2] = r.ReadByte();
        }
    }
}
