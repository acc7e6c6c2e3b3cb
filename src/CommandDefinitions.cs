/*
 * Defines the network commands for quests, turns, spawning, game over and clock sync. Each is a
 * Net.Command that sets its id in every constructor, writes its fields in WriteTo and reads them
 * back in the same order in ReadFrom, then applies itself to game.match in Execute. The
 * parameterless constructors serve the receiving side, which fills the fields through ReadFrom.
 * The other constructors run where the command is created and make any random choices there, so
 * Execute only applies the stored results. Quest commands carry tile coordinates and look up ports
 * and players by position when executed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Net;
using System.IO;

namespace At
{
    /// <summary>
    /// Sets up a fight quest: the host-side constructor picks a port, spawns a monster near it, and
    /// records the coordinates that Execute later turns into a FightQuest on the quest port.
    /// </summary>
    public class CommandFightQuest : Net.Command
    {
        /// <summary>
        /// Quest level; the creating constructor clamps it into 1..6.
        /// </summary>
        private byte level;
        /// <summary>
        /// Tile of the port the monster is placed around; quest_port_* is the port offering the
        /// quest and monster_* is the monster's spawn tile.
        /// </summary>
        private ushort port_x;
        private ushort port_y;
        private ushort quest_port_x;
        private ushort quest_port_y;
        private ushort monster_x;
        private ushort monster_y;

        public CommandFightQuest()
        {
            id = (byte)Id.FightQuest;
        }

        /// <summary>
        /// Builds the command on the creating side and, as a side effect, creates the monster and
        /// signals its CommandSpawnMonster before this command itself can be signaled.
        /// </summary>
        public CommandFightQuest(Match m, Port quest_port, int level)
        {
            id = (byte)Id.FightQuest;

            // Clamps into 1..6: a level of 9 becomes 6, and 0 becomes 1.
            this.level = (byte)Math.Max(1, Math.Min(level, 6));

            //Get random port and random position around that port
            List<Port> usable_ports = new List<Port>(from p in m.Map.Ports where p != quest_port select p);
            Port port = null;
            int monster_x, monster_y;
            // Draws ports at random, repeating until FindFreeTileInRadius succeeds within radius
            // 4; monster_x/monster_y hold the tile from that successful call.
            do
            {
                port = usable_ports[m.Rnd.Next(usable_ports.Count)];
            } while (!m.FindFreeTileInRadius(port.X, port.Y, 4, TileAttributeFlags.All, out monster_x, out monster_y));

            //Fill ports and position
            this.port_x = (ushort)port.X;
            this.port_y = (ushort)port.Y;
            this.monster_x = (ushort)monster_x;
            this.monster_y = (ushort)monster_y;
            this.quest_port_x = (ushort)quest_port.X;
            this.quest_port_y = (ushort)quest_port.Y;

            //Create monster
            Monster monster = m.Game.CreateMonster(this.monster_x, this.monster_y, this.level, this.level + 1);
            // The display level and the guard settings use the clamped level and the chosen port's
            // tile, with a guard radius of 4 and an attack radius of 3.
            monster.SetDisplayLevel(this.level);
            monster.SetAI_Guard(this.port_x, this.port_y, 4, 3);
            // Integer division: level 5 gives speed 2 + 2 = 4, and level 1 gives 2.
            monster.Speed = 2 + this.level / 2;
            // This spawn is signaled from inside the constructor, so it goes out ahead of the
            // quest command; Execute depends on the monster already standing on
            // monster_x/monster_y.
            m.SignalCommand(new CommandSpawnMonster(monster));
        }

        /// <summary>
        /// Wire layout: one byte for level, then six ushorts in the order port, quest port, monster
        /// tile; ReadFrom must read them in this order.
        /// </summary>
        public override void WriteTo(PacketWriter pw)
        {
            base.WriteTo(pw);
            pw.Write(level);
            pw.Write(port_x);
            pw.Write(port_y);
            pw.Write(quest_port_x);
            pw.Write(quest_port_y);
            pw.Write(monster_x);
            pw.Write(monster_y);
        }

        public override void ReadFrom(PacketReader pr)
        {
            base.ReadFrom(pr);
            this.level = pr.ReadByte();
            this.port_x = pr.ReadUInt16();
            this.port_y = pr.ReadUInt16();
            this.quest_port_x = pr.ReadUInt16();
            this.quest_port_y = pr.ReadUInt16();
            this.monster_x = pr.ReadUInt16();
            this.monster_y = pr.ReadUInt16();
        }

        public override void Execute(AtGame game, Player player)
        {
            // Finds the monster by its spawn tile, so the CommandSpawnMonster must have executed
            // first, or the lookup has nothing to return.
            uint monster_id = game.match.GetPlayerAt(monster_x, monster_y, null).Id;
            Port port = game.match.GetPortAt(port_x, port_y);
            Port quest_port = game.match.GetPortAt(quest_port_x, quest_port_y);

            // The derived values shrink as the level rises: level 4 passes 20 - 2 = 18 and 12 - 4
            // = 8.
            FightQuest fq = new FightQuest(game.match, level, port, 20 - level / 2, 12 - level, monster_id);
            quest_port.Quests.Add(fq);
        }
    }

    /// <summary>
    /// Sets up an exploration quest whose target is another port, chosen on the creating side and
    /// recorded by coordinates.
    /// </summary>
    public class CommandExploreQuest : Net.Command
    {
        private ushort port_x;
        private ushort port_y;
        private ushort quest_port_x;
        private ushort quest_port_y;
       
        public CommandExploreQuest()
        {
            id = (byte)Id.ExploreQuest;
        }

        /// <summary>
        /// Chooses the target port and records it, together with the quest port, for Execute.
        /// </summary>
        public CommandExploreQuest(Match m, Port quest_port)
        {
            id = (byte)Id.ExploreQuest;
                
            //Get random port and random position around that port
            List<Port> usable_ports = new List<Port>(from p in m.Map.Ports where p != quest_port && Math.Abs(p.X - quest_port.X) + Math.Abs(p.Y - quest_port.Y) > 10 select p);
            // When no port is more than 10 tiles away, every port other than the quest port
            // becomes a candidate.
            if(usable_ports.Count == 0)
                usable_ports = new List<Port>(from p in m.Map.Ports where p != quest_port select p);
            Port port = null;
            int monster_x, monster_y;
            // Keeps drawing ports until one has a free tile within radius 4; only the port itself
            // is stored, not the tile found.
            do
            {
                port = usable_ports[m.Rnd.Next(usable_ports.Count)];
            } while (!m.FindFreeTileInRadius(port.X, port.Y, 4, TileAttributeFlags.All, out monster_x, out monster_y));

            //Fill ports and position
            this.port_x = (ushort)port.X;
            this.port_y = (ushort)port.Y;
            this.quest_port_x = (ushort)quest_port.X;
            this.quest_port_y = (ushort)quest_port.Y;
        }

        public override void WriteTo(PacketWriter pw)
        {
            base.WriteTo(pw);
            pw.Write(port_x);
            pw.Write(port_y);
            pw.Write(quest_port_x);
            pw.Write(quest_port_y);
        }

        public override void ReadFrom(PacketReader pr)
        {
            base.ReadFrom(pr);
            this.port_x = pr.ReadUInt16();
            this.port_y = pr.ReadUInt16();
            this.quest_port_x = pr.ReadUInt16();
            this.quest_port_y = pr.ReadUInt16();
        }

        public override void Execute(AtGame game, Player player)
        {
            Port port = game.match.GetPortAt(port_x, port_y);
            Port quest_port = game.match.GetPortAt(quest_port_x, quest_port_y);

            ExplorationQuest eq = new ExplorationQuest(game.match, port, quest_port);
            quest_port.Quests.Add(eq);
        }
    }

    /// <summary>
    /// Announces that a player finished an exploration quest at a port and pays the reward once the
    /// message is acknowledged.
    /// </summary>
    public class CommandExploreQuestFinished : Net.Command
    {
        private uint player_id;
        private int port_x;
        private int port_y;
        private int money;

        public CommandExploreQuestFinished()
        {
            id = (byte)Id.ExploreQuestFinished;
        }

        public CommandExploreQuestFinished(uint pid, int x, int y, int m)
        {
            id = (byte)Id.ExploreQuestFinished;
            player_id = pid;
            port_x = x;
            port_y = y;
            money = m;
        }

        public override void WriteTo(PacketWriter pw)
        {
            base.WriteTo(pw);
            pw.Write(player_id);
            pw.Write(port_x);
            pw.Write(port_y);
            pw.Write(money);
        }

        public override void ReadFrom(PacketReader pr)
        {
            base.ReadFrom(pr);
            player_id = pr.ReadUInt32();
            port_x = pr.ReadInt32();
            port_y = pr.ReadInt32();
            money = pr.ReadInt32();
        }

        /// <summary>
        /// The port is looked up only for its name in the message text.
        /// </summary>
        public override void Execute(AtGame game, Player player)
        {
            Port port = game.match.GetPortAt(port_x, port_y);

            HumanPlayer hp = game.match.GetPlayerById(player_id) as HumanPlayer;
            // The money is added, and the ship level updated, only inside the message callback,
            // not when the command executes; the callback's int argument is ignored.
            game.match.ShowPlayerMessage(string.Format(game.match.Game.GetText("ExplorationQuestFinished"), money, port.Name),
                (int a) => { hp.Money += money; hp.UpdateShipLevel(); }, hp);
        }
    }

    /// <summary>
    /// Same flow as CommandExploreQuestFinished, but for fight quests and with the
    /// "FightQuestFinished" text.
    /// </summary>
    public class CommandFightQuestFinished : Net.Command
    {
        private uint player_id;
        private int port_x;
        private int port_y;
        private int money;

        public CommandFightQuestFinished()
        {
            id = (byte)Id.FightQuestFinished;
        }

        public CommandFightQuestFinished(uint pid, int x, int y, int m)
        {
            id = (byte)Id.FightQuestFinished;
            player_id = pid;
            port_x = x;
            port_y = y;
            money = m;
        }

        public override void WriteTo(PacketWriter pw)
        {
            base.WriteTo(pw);
            pw.Write(player_id);
            pw.Write(port_x);
            pw.Write(port_y);
            pw.Write(money);
        }

        public override void ReadFrom(PacketReader pr)
        {
            base.ReadFrom(pr);
            player_id = pr.ReadUInt32();
            port_x = pr.ReadInt32();
            port_y = pr.ReadInt32();
            money = pr.ReadInt32();
        }

        public override void Execute(AtGame game, Player player)
        {
            Port port = game.match.GetPortAt(port_x, port_y);

            HumanPlayer hp = game.match.GetPlayerById(player_id) as HumanPlayer;
            // The reward is applied inside the callback, so the player's money changes only after
            // the message is shown to hp and acknowledged.
            game.match.ShowPlayerMessage(string.Format(game.match.Game.GetText("FightQuestFinished"), money, port.Name),
                (int a) => { hp.Money += money; hp.UpdateShipLevel(); }, hp);
        }
    }



    /// <summary>
    /// Destroys a player by id on every receiver.
    /// </summary>
    public class CommandKillPlayer : Net.Command
    {
        private uint pid;

        public CommandKillPlayer()
        {
            id = (byte)Id.KillPlayer;
        }

        public CommandKillPlayer(uint player_id)
        {
            id = (byte)Id.KillPlayer;
            pid = player_id;
        }


        public override void WriteTo(PacketWriter pw)
        {
            base.WriteTo(pw);
            pw.Write(pid);
        }

        public override void ReadFrom(PacketReader pr)
        {
            base.ReadFrom(pr);
            pid = pr.ReadUInt32();
        }

        public override void Execute(AtGame game, Player player)
        {
            Player p = game.match.GetPlayerById(pid);
            // An id that no longer resolves to a player is ignored.
            if (p != null)
            {
                p.Destroy();
            }
        }
    }

    /// <summary>
    /// Starts a new turn: it carries the turn number and the ids of the players taking part, then
    /// resets the match's turn state.
    /// </summary>
    public class CommandNewTurn : Net.Command
    {
        int NewTurn;
        List<uint> PlayersInTurn;

        public CommandNewTurn()
        {
            id = (byte)Id.NewTurn;
        }

        public CommandNewTurn(int turn, List<uint> p)
        {
            id = (byte)Id.NewTurn;
            NewTurn = turn;
            PlayersInTurn = p;
        }

        /// <summary>
        /// The list is written with its count first (Int32), then each id, which lets ReadFrom size
        /// the loop.
        /// </summary>
        public override void WriteTo(PacketWriter pw)
        {
            base.WriteTo(pw);
            pw.Write(NewTurn);
            pw.Write(PlayersInTurn.Count);
            foreach (uint player_id in PlayersInTurn)
            {
                pw.Write(player_id);
            }
        }

        public override void ReadFrom(PacketReader pr)
        {
            base.ReadFrom(pr);
            NewTurn = pr.ReadInt32();
            int count = pr.ReadInt32();
            PlayersInTurn = new List<uint>();
            for (int i = 0; i < count; i++)
            {
                PlayersInTurn.Add(pr.ReadUInt32());
            }
        }

        public override void Execute(AtGame game, Player player)
        {
            // Turn 1 has no previous turn to close, so TurnFinished runs only from turn 2 on.
            if (NewTurn > 1)
                game.match.TurnFinished();
            // The participant list is rebuilt before Turn is set and TurnStarted runs, so
            // turn-start logic sees the new players; TurnTime and the state are reset afterwards.
            game.match.PlayersInTurn.Clear();
            foreach (uint player_id in PlayersInTurn)
            {
                game.match.PlayersInTurn.Add(game.match.GetPlayerById(player_id));
            }
            game.match.Turn = NewTurn;
            game.match.TurnStarted();
            game.match.TurnTime = 0;
            game.match.state = Match.State.PlayerControl;
        }
    }



    /// <summary>
    /// Marks the tile where the final monster sits once all artefacts are found.
    /// </summary>
    public class CommandAllArtefactsFound : Net.Command
    {
        /// <summary>
        /// The coordinates are sent as bytes, so only values 0..255 survive the cast.
        /// </summary>
        private byte x, y;

        public CommandAllArtefactsFound(int monster_x, int monster_y)
        {
            id = (byte)Id.AllArtefactsFound;
            x = (byte)monster_x;
            y = (byte)monster_y;
        }

        public CommandAllArtefactsFound()
        {
            id = (byte)Id.AllArtefactsFound;
        }

        public override void WriteTo(PacketWriter pw)
        {
            base.WriteTo(pw);
            pw.Write(x);
            pw.Write(y);
        }

        public override void ReadFrom(PacketReader pr)
        {
            base.ReadFrom(pr);
            x = pr.ReadByte();
            y = pr.ReadByte();
        }

        public override void Execute(AtGame game, Player player)
        {
            // Throws on a second execution, so the final monster position is set once per match.
            if (game.match.FinalMonsterPosition != null)
                throw new InvalidProgramException("final monster position already set");

            game.match.FinalMonsterPosition = new MapPathPoint(x, y);
            // ref binds directly to the array element, so the flag change lands in TileAttributes
            // itself.
            ref TileAttribute ta = ref game.match.TileAttributes[x, y];
            ta.Flags |= TileAttributeFlags.FinalMonster;
        }
    }


    /// <summary>
    /// Carries a complete monster description, including position, AI parameters, icons, name and
    /// attack cards, so every receiver can build an identical Monster.
    /// </summary>
    public class CommandSpawnMonster : Net.Command
    {
        byte ShipX, ShipY;
        byte Speed, WaitTurns, DontAttackTurns;
        byte CurAiType;
        byte WanderAttackRadius, WanderDirection, WanderTurnsCount;
        byte GuardX, GuardY, GuardRadius, GuardAttackRadius;
        /// <summary>
        /// AttackCards and AttackLevels are parallel lists: entry i of both describes one attack.
        /// </summary>
        List<string> AttackCards;
        List<byte> AttackLevels;
        string Icon;
        string BigIcon;
        string MapIcon;
        string Name;

        public enum Type
        {
            Monster,
            Pickup,

            Balanced
        }

        public CommandSpawnMonster()
        {
            id = (byte)Id.SpawnMonster;
        }

        /// <summary>
        /// Copies the monster's values and narrows each numeric field to a byte.
        /// </summary>
        public CommandSpawnMonster(Monster m)
        {
            id = (byte)Id.SpawnMonster;
            Icon = m.Icon;
            BigIcon = m.BigIcon;
            MapIcon = m.MapIcon;
            Name = m.Name;

            ShipX = (byte)m.ShipX;
            ShipY = (byte)m.ShipY;
            Speed = (byte)m.Speed;
            WaitTurns = (byte)m.WaitTurns;
            DontAttackTurns = (byte)m.DontAttackTurns;
            CurAiType = (byte)m.CurAiType;
            WanderAttackRadius = (byte)m.WanderAttackRadius;
            WanderDirection = (byte)m.WanderDirection;
            WanderTurnsCount = (byte)m.WanderTurnsCount;
            GuardX = (byte)m.GuardX;
            GuardY = (byte)m.GuardY;
            GuardRadius = (byte)m.GuardRadius;
            GuardAttackRadius = (byte)m.GuardAttackRadius;

            AttackCards = new System.Collections.Generic.List<string>();
            AttackLevels = new System.Collections.Generic.List<byte>();
            foreach (Attack a in m.Attacks)
            {
                AttackCards.Add(a.card.Name);
                AttackLevels.Add((byte)a.level);
            }
        }

        public override void WriteTo(PacketWriter pw)
        {
            base.WriteTo(pw);
            pw.Write(Name);
            pw.Write(Icon);
            pw.Write(BigIcon);
            pw.Write(MapIcon);

            pw.Write(ShipX);
            pw.Write(ShipY);
            pw.Write(Speed);
            pw.Write(WaitTurns);
            pw.Write(DontAttackTurns);
            pw.Write(CurAiType);
            pw.Write(WanderAttackRadius);
            pw.Write(WanderDirection);
            pw.Write(WanderTurnsCount);
            pw.Write(GuardX);
            pw.Write(GuardY);
            pw.Write(GuardRadius);
            pw.Write(GuardAttackRadius);

            // The attack count is written as one byte, followed by card-name/level pairs in list
            // order.
            pw.Write((byte)AttackCards.Count);
            for (int i = 0; i < AttackCards.Count; i++)
            {
                pw.Write(AttackCards[i]);
                pw.Write(AttackLevels[i]);

            }
        }

        public override void ReadFrom(PacketReader pr)
        {
            base.ReadFrom(pr);
            Name = pr.ReadString();
            Icon = pr.ReadString();
            BigIcon = pr.ReadString();
            MapIcon = pr.ReadString();

            ShipX = pr.ReadByte();
            ShipY = pr.ReadByte();
            Speed = pr.ReadByte();
            WaitTurns = pr.ReadByte();
            DontAttackTurns = pr.ReadByte();
            CurAiType = pr.ReadByte();
            WanderAttackRadius = pr.ReadByte();
            WanderDirection = pr.ReadByte();
            WanderTurnsCount = pr.ReadByte();
            GuardX = pr.ReadByte();
            GuardY = pr.ReadByte();
            GuardRadius = pr.ReadByte();
            GuardAttackRadius = pr.ReadByte();


            // Rebuilds the parallel lists in wire order, so the attack order matches the sender.
            byte count = pr.ReadByte();
            AttackCards = new System.Collections.Generic.List<string>();
            AttackLevels = new System.Collections.Generic.List<byte>();
            for (byte i = 0; i < count; i++)
            {
                AttackCards.Add(pr.ReadString());
                AttackLevels.Add(pr.ReadByte());
            }   
        }

        /// <summary>
        /// Builds a fresh Monster from the received values, registers it with the match, and then
        /// installs its attacks.
        /// </summary>
        public override void Execute(AtGame game, Player player)
        {
            Monster monster = new Monster();
            monster.Set(ShipX, ShipY, Name, Icon, MapIcon, BigIcon);
            monster.Speed = this.Speed;
            monster.WaitTurns = WaitTurns;
            monster.DontAttackTurns = DontAttackTurns;
            monster.CurAiType = (Monster.AiType)CurAiType;
            monster.WanderAttackRadius = WanderAttackRadius;
            monster.WanderDirection = WanderDirection;
            monster.WanderTurnsCount = WanderTurnsCount;
            monster.GuardX = GuardX;
            monster.GuardY = GuardY;
            monster.GuardRadius = GuardRadius;
            monster.GuardAttackRadius = GuardAttackRadius;
            
            game.match.AddPlayer(monster);
            // Only a monster that reports IsPlaying joins the current turn's player list.
            if (monster.IsPlaying())
            {
                game.match.PlayersInTurn.Add(monster);
            }

            // Attacks are cleared first, then re-added by index; each card name must be a key in
            // CardDefinitionsByName, or the dictionary lookup throws.
            monster.ClearAttacks();
            for (int i = 0; i < AttackLevels.Count; i++)
            {
                monster.AddAttack(AttackLevels[i], game.CardDefinitionsByName[AttackCards[i]]);
            }

            Log.Out("CommandSpawnMonster: pos={0},{1} id={2}\n", ShipX, ShipY, monster.Id);
        }
    }

    /// <summary>
    /// Ends the match and records the winner's id.
    /// </summary>
    public class CommandGameOver : Net.Command
    {
        uint win_player_id;

        public CommandGameOver()
        {
            id = (byte)Id.GameOver;
        }

        public CommandGameOver(uint win_id)
        {
            id = (byte)Id.GameOver;
            win_player_id = win_id;
        }

        public override void WriteTo(PacketWriter pw)
        {
            base.WriteTo(pw);
            pw.Write(win_player_id);
        }

        public override void ReadFrom(PacketReader pr)
        {
            base.ReadFrom(pr);
            win_player_id = pr.ReadUInt32();
        }

        public override void Execute(AtGame game, Player player)
        {
            // A second game-over command throws, so the end-of-game steps run once.
            if (game.match.GameOver)
                throw new InvalidOperationException();
            game.match.ChangeState(Match.State.PlayerControl);
            game.match.GameOver = true;
            game.match.GameOverStartTime = game.RealTime;
            game.match.WinnerId = win_player_id;
            Player winner = game.match.GetPlayerById(game.match.WinnerId);
            // Progress is saved and the main menu rebuilt only when the winner is a human at this
            // machine; WinSetMap below 0 skips FinishMap but still saves.
            if (Match.IsHumanPlayer(winner) && game.IsLocalPlayer(winner))
            {
                if (game.match.WinSetMap >= 0)
                    game.CurrentSettings.FinishMap(game.match.WinSetMap, game.match.WinSetDiff);
                game.SaveSettings();
                MainMenu mm = game.GetControlMode("MainMenu") as MainMenu;
                mm.BuildMenu();
            }
        }
    }

    /// <summary>
    /// Creates a pickup at a tile on every receiver; the type travels as a byte of Pickup.Type.
    /// </summary>
    public class CommandSpawnPickup : Net.Command
    {
        public CommandSpawnPickup()
        {
            id = (byte)Id.SpawnPickup;
        }

        public CommandSpawnPickup(int x, int y, Pickup.Type t)
        {
            id = (byte)Id.SpawnPickup;
            type = (byte)t;
            this.x = (byte)x;
            this.y = (byte)y;
        }

        public override void WriteTo(PacketWriter pw)
        {
            base.WriteTo(pw);
            pw.Write(x);
            pw.Write(y);
            pw.Write(type);
        }

        public override void ReadFrom(PacketReader pr)
        {
            base.ReadFrom(pr);
            x = pr.ReadByte();
            y = pr.ReadByte();
            type = pr.ReadByte();
        }

        public override void Execute(AtGame game, Player player)
        {
            // Pickup.Create returns null for a type value outside its switch.
            Pickup pu = Pickup.Create(x, y, (Pickup.Type)type);
            
            game.match.AddPlayer(pu);
            if (pu.IsPlaying())
            {
                game.match.PlayersInTurn.Add(pu);
            }

            Log.Out("CommandSpawnPickup: pos={0},{1} id={2}\n", x, y, pu.Id);
        }

        byte x, y;
        byte type;
    }

    public class CommandSyncTime : Net.Command
    {
        public CommandSyncTime()
        {
            id = (byte)Id.SyncTime;
        }

        public CommandSyncTime(double t)
        {
            id = (byte)Id.SyncTime;
            Time = t;
        }

        public override void WriteTo(PacketWriter pw)
        {
            base.WriteTo(pw);
            pw.Write(Time);
        }

        public override void ReadFrom(PacketReader pr)
        {
            base.ReadFrom(pr);
            Time = pr.ReadDouble();
        }

        public override void Execute(AtGame game, Player player)
        {
            // Moves the local clock halfway toward the received time: a local 10.0 and a received
            // 12.0 give 11.0.
            game.match.t = (game.match.t + Time) / 2d;
        }

        double Time;
    }
}
