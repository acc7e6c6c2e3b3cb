/*
 * Defines five pickup kinds, each differing only in its icon name and in what its Taken override
 * does when a player reaches it. Every override acts only when the taker is a HumanPlayer and
 * otherwise does nothing. The effects are not applied directly: each one is sent as a command
 * through SignalCommand, either on the player or on the match. Random choices all draw from
 * match.Rnd, so they follow that generator's sequence.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace At
{
    public class PickupCargo : Pickup
    {
        public PickupCargo()
            : base(0, 0, "pickup_1")
        {
        }

        public PickupCargo(int x, int y)
            : base(x, y, "pickup_1")
        {
        }

        public override void Taken(Player p)
        {
            HumanPlayer hp = p as HumanPlayer;
            if (hp != null)
            {
                // resType is 0, 1 or 2; the upper bound of Rnd.Next is exclusive.
                int resType = match.Rnd.Next(3);
                // The +1 makes PickupCargoMax itself reachable, so the range is inclusive at both
                // ends.
                int count = match.Rnd.Next(Global.Settings.PickupCargoMin, Global.Settings.PickupCargoMax + 1);
                if (match.IsLooserBonusActive(hp))
                {
                    // Rounded up, then capped. For example, with a multiplier of 1.5 a count of 3
                    // becomes Ceiling(4.5) = 5, unless LooserBonusCargoMax is lower.
                    count = (int)Math.Ceiling(count * Global.Settings.LooserBonusMultiplier);
                    count = Math.Min(count, Global.Settings.LooserBonusCargoMax);
                }
                hp.SignalCommand(new Player.CommandPickupCargo(this.Id, resType, count));
            }
        }
    }

    public class PickupMap : Pickup
    {
        public PickupMap()
            : base(0, 0, "pickup_2")
        {
        }

        public PickupMap(int x, int y)
            : base(x, y, "pickup_2")
        {
        }

        public struct PortPos
        {
            public int x, y;
            
            public PortPos(int x, int y)
            {
                this.x = x;
                this.y = y;
            }
        }

        public override void Taken(Player p)
        {
            HumanPlayer hp = p as HumanPlayer;
            if (hp != null)
            {
                List<PortPos> hiddenPorts = new List<PortPos>();
                int mapx, mapy;
                // Port coordinates are shifted by MapBorder into the coordinate space of
                // VisibleBitmap. Ports past the bitmap's upper edges are skipped.
                foreach (Port port in match.Map.Ports)
                {
                    mapx = match.MapBorder + port.X;
                    mapy = match.MapBorder + port.Y;
                    if (mapx < p.VisibleBitmap.GetLength(0) &&
                        mapy < p.VisibleBitmap.GetLength(1) &&
                        !hp.VisibleBitmap[mapx, mapy])
                    {
                        hiddenPorts.Add(new PortPos(mapx, mapy));
                    }
                }
                if (hiddenPorts.Count > 0)
                {
                    // Picks one hidden port uniformly at random and reports it in bitmap
                    // coordinates, not port coordinates.
                    PortPos hiddenPort = hiddenPorts[match.Rnd.Next(hiddenPorts.Count)];
                    hp.SignalCommand(new Player.CommandPickupMap(this.Id, hiddenPort.x, hiddenPort.y));
                }
                else
                {
                    // When every port is already visible, the command carries -1, -1 in place of a
                    // position.
                    hp.SignalCommand(new Player.CommandPickupMap(this.Id, -1, -1));
                }
            }
        }
    }

    public class PickupWhirpool : Pickup
    {
        public PickupWhirpool()
            : base(0, 0, "pickup_3")
        {
        }

        public PickupWhirpool(int x, int y)
            : base(x, y, "pickup_3")
        {
        }

        public override void Taken(Player p)
        {
            HumanPlayer hp = p as HumanPlayer;
            if (hp != null)
            {
                int targetX, targetY, dx, dy;
                // Keeps drawing free positions until one is strictly more than 8 tiles from the
                // ship. The test compares squared distance against 64, so no square root is
                // needed.
                do
                {
                    match.FindFreePosition(out targetX, out targetY, null);
                    dx = targetX - hp.ShipX;
                    dy = targetY - hp.ShipY;
                } while (dx * dx + dy * dy <= 8 * 8);
                hp.SignalCommand(new Player.CommandPickupWhirpool(this.Id, targetX, targetY));
            }
        }
    }

    public class PickupMonster : Pickup
    {
        public PickupMonster()
            : base(0, 0, "pickup_4")
        {
        }

        public PickupMonster(int x, int y)
            : base(x, y, "pickup_4")
        {
        }

        public override void Init(Match m)
        {
            base.Init(m);
            // Picks one of two icons with roughly even odds. One of them is the same icon that
            // PickupCargo uses.
            MapIcon = Icon = ((match.Rnd.Next(1000) < 500) ? "pickup_0" : "pickup_1");
        }

        public override void Taken(Player p)
        {
            HumanPlayer hp = p as HumanPlayer;
            if (hp != null)
            {
                const int c_TileRadius = 2;
                const int c_GuardRadius = 8;
                int nx, ny;
                // Searches within 2 tiles of the ship for a tile that has no obstacle, port or
                // player. If none is found, taking this pickup has no effect.
                if (match.FindFreeTileInRadius(hp.ShipX, hp.ShipY, c_TileRadius,
                    TileAttributeFlags.Obstacle | TileAttributeFlags.Port | TileAttributeFlags.Player,
                    out nx, out ny))
                {
                    match.ShowPlayerMessage(match.Game.texts["PickupMonster"],
                        delegate(int result)
                        {
                            // The monster's two level arguments are both set to the player's
                            // DisplayLevel.
                            Monster m = match.Game.CreateMonster(nx, ny, hp.DisplayLevel, hp.DisplayLevel);
                            m.SetAI_Guard(nx, ny, c_GuardRadius, 5);
                            m.Speed = 5;
                            match.SignalCommand(new CommandSpawnMonster(m));
                            // Flushing runs the spawn command now, so the monster is already on
                            // its tile when GetPlayerAt looks it up below.
                            match.FlushLocalCommands();
                            // Removes this pickup by sending a kill command with its own Id.
                            match.SignalCommand(new CommandKillPlayer(this.Id));
                            Monster ms = match.GetPlayerAt(nx, ny, null) as Monster;

                            // The fight is started against the monster found at the spawn tile,
                            // not against m directly.
                            hp.SignalCommand(new Player.CommandStartFight(ms.Id));
                        },
                        hp);

                }

                
            }
        }

    }

    public class PickupExtraSpeed : Pickup
    {
        public PickupExtraSpeed()
            : base(0, 0, "pickup_5")
        {
        }

        public PickupExtraSpeed(int x, int y)
            : base(x, y, "pickup_5")
        {
        }

        public override void Taken(Player p)
        {
            HumanPlayer hp = p as HumanPlayer;
            if (hp != null)
            {
                // Unlike the other pickups, this one sends only its own Id, with no rolled values.
                hp.SignalCommand(new Player.CommandPickupExtraSpeed(this.Id));
                
            }
        }
    }
}
