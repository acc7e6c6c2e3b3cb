/*
 * Pickups are non-moving Player objects placed on map tiles. They set the Pickup tile flag in Init
 * and clear it in Destroyed. Create maps a Pickup.Type to its subclass, and Generate picks a free
 * tile and a weighted random type for it. On the host, Control ends the pickup's turn once per
 * turn. Subclasses override Taken to react when a player takes the pickup; PickupMoney signals a
 * CommandPickupMoney with a random amount.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using System;
using System.IO;

namespace At
{
    public class Pickup : Player
    {
        public override void WriteTo(BinaryWriter w)
        {
            base.WriteTo(w);
        }
        public override void ReadFrom(BinaryReader r)
        {
            base.ReadFrom(r);
        }

        public enum Type
        {
            Money,
            Cargo,
            Map,
            Whirpool,
            Monster,
            ExtraSpeed
        }

        /// <summary>
        /// Zeroes speed, cargo, money and the first three Goods entries, so a pickup carries
        /// nothing of its own.
        /// </summary>
        public Pickup(int x, int y, string icon)
        {
            Speed = 0;
            Cargo = 0;
            Money = 0;
            for (int i = 0; i < 3; i++)
            {
                Goods[i] = 0;
            }
            ShipX = x;
            ShipY = y;
            Name = "Pickup";
            MapIcon = Icon = icon;
        }

        public override int GetIconSize()
        {
            return 128;
        }

        public override bool IsPlaying()
        {
            return false;
        }

        public override void Init(Match m)
        {
            base.Init(m);
            match.TileAttributes[ShipX, ShipY].Flags |= TileAttributeFlags.Pickup;
        }

        /// <summary>
        /// Clears the tile flag that Init set, so the tile no longer reads as holding a pickup.
        /// </summary>
        public override void Destroyed()
        {
            base.Destroyed();
            match.TileAttributes[ShipX, ShipY].Flags &= ~TileAttributeFlags.Pickup;
        }

        /// <summary>
        /// Returns null for any value without a case.
        /// </summary>
        public static Pickup Create(int x, int y, Pickup.Type t)
        {
            switch (t)
            {
                case Pickup.Type.Money: return new PickupMoney(x, y);
                case Pickup.Type.Cargo: return new PickupCargo(x, y);
                case Pickup.Type.Map: return new PickupMap(x, y);
                case Pickup.Type.Whirpool: return new PickupWhirpool(x, y);
                case Pickup.Type.Monster: return new PickupMonster(x, y);
                case Pickup.Type.ExtraSpeed: return new PickupExtraSpeed(x, y);
                default:
                    return null;
            }
        }

        /// <summary>
        /// The tile filter accepts only tiles whose flags equal Nothing exactly. Always returns
        /// true.
        /// </summary>
        public static bool Generate(Match m, out int x, out int y, out Pickup.Type t)
        {
            m.FindFreePosition(out x, out y, m.Rnd, 50,
                (int tx, int ty, TileAttributeFlags flags) => { return flags == TileAttributeFlags.Nothing; },
                (Player p) => { return p is Pickup; });

            float r = (float)m.Rnd.NextDouble();
            // Cumulative thresholds give Money 30%, Cargo 20%, Map 10%, Whirpool 20% and
            // ExtraSpeed 20%; Monster is never chosen here.
            if (r < 0.3)
                t = Pickup.Type.Money;
            else if (r < 0.5)
                t = Pickup.Type.Cargo;
            else if (r < 0.6)
                t = Pickup.Type.Map;
            else if (r < 0.8)
                t = Pickup.Type.Whirpool;
            else
                t = Pickup.Type.ExtraSpeed;

            return true;
        }

        public override void TurnStarted()
        {
            Moved = false;

            base.TurnStarted();
        }

        public override void TurnFinished()
        {
            base.TurnFinished();
        }

        /// <summary>
        /// Runs only on the host; Moved, reset in TurnStarted, limits it to one CommandPlayerDone
        /// per turn.
        /// </summary>
        public override void Control()
        {
            if (!match.Game.IsHost)
                return;

            if (!Moved)
            {
                SignalCommand(new CommandPlayerDone());
                Moved = true;
            }
        }

        bool Moved = false;

        public override void AttackLost(Player winner)
        {
            throw new InvalidOperationException();
        }

        public virtual void Taken(Player p)
        {
        }
    }

    public class PickupMoney : Pickup
    {
        public PickupMoney()
            : base(0, 0, "pickup_0")
        {
        }

        public PickupMoney(int x, int y)
            : base(x, y, "pickup_0")
        {
        }

        public override void Taken(Player p)
        {
            HumanPlayer hp = p as HumanPlayer;
            if (hp != null)
            {
                // Random.Next excludes its upper bound, so the +1 makes PickupMoneyMax reachable.
                int d = match.Rnd.Next(Global.Settings.PickupMoneyMin, Global.Settings.PickupMoneyMax + 1);
                // Rounds up: 15 with a multiplier of 1.5 gives 22.5, which becomes 23.
                if (match.IsLooserBonusActive(hp))
                    d = (int)Math.Ceiling(d * Global.Settings.LooserBonusMultiplier);

                hp.SignalCommand(new CommandPickupMoney(this.Id, d));
            }
        }
    }
}
