/*
 * Holds one ship's game state (position, speed, cargo, money, attacks, fog-of-war bitmap) and
 * defines the Command subclasses that change that state. Each command writes its payload after the
 * base header in WriteTo, reads it back in the same order in ReadFrom, and applies it in Execute.
 * Execute receives the game and the player the command belongs to. SignalCommand queues a command
 * on local_cmds and server_cmds, and ExecuteLocalCommands drains local_cmds in order. Movement
 * runs through StartMove, then Move each frame, then MoveEnd, and MoveEnd chooses between a port,
 * a pickup or a fight by the tile flags. InAttack drives the combat rounds. The match field must
 * be set by Init or OnDeserialization before most methods run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using System.IO;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.GamerServices;

using static At.Net;


namespace At
{
    /// <summary>
    /// Base player type; other code casts instances to HumanPlayer, ComputerPlayer and Pickup, and
    /// most virtual hooks in it do nothing.
    /// </summary>
    [Serializable]
    public class Player
    {
        /// <summary>
        /// Identifies the player in logs and lets CommandStartFight find its victim through
        /// match.GetPlayerById.
        /// </summary>
        public uint Id;
        public string Name;
        public string Icon;
        public string BigIcon;
        public string MapIcon;
        public string MapIconMask;
        /// <summary>
        /// Starts as white; WriteTo and ReadFrom carry it as its packed 32-bit value.
        /// </summary>
        public Color MapIconMaskColor = Color.White;

        /// <summary>
        /// Base movement allowance per turn; GetSpeed adjusts it for the current turn and InRange
        /// compares Manhattan distance against the result.
        /// </summary>
        public int Speed;
        /// <summary>
        /// Turn number on which GetSpeed doubles Speed; the constructor sets -1 and CommandPlayerOp
        /// sets it to the next turn.
        /// </summary>
        public int ExtraSpeedTurn;

        /// <summary>
        /// Turn number on which GetSpeed halves the speed with integer division; the constructor
        /// sets -1.
        /// </summary>
        public int SlowdownTurn;

        /// <summary>
        /// Money change gathered during a fight by UpdateWinReward (negative for a human who loses
        /// money), added to Money and reset to 0 when the fight screen closes.
        /// </summary>
        public int WinReward;

        /// <summary>
        /// Text built by BuildLooserMsg listing what this player loses; InAttack empties it before
        /// each fight result.
        /// </summary>
        public string LooserMsg;

        /// <summary>
        /// Hold capacity; the free space CommandPickupCargo computes is Cargo minus the three Goods
        /// counts.
        /// </summary>
        public int Cargo;
        /// <summary>
        /// One count per kind of good; CommandGiveGood and the cargo pickup index it with values 0
        /// to 2.
        /// </summary>
        public int[] Goods = new int[3];

        public int Money;

        /// <summary>
        /// Tile radius of the disc that SetVisible uncovers around the ship.
        /// </summary>
        public int VisibleRadius;


        public List<Quest> Quests;

        /// <summary>
        /// Alive is cleared by Destroy when a fight is lost, and Died is set later by Destroyed.
        /// </summary>
        public bool Alive;
        public bool Died;

        /// <summary>
        /// Set by MoveEnd when the ship stops on a port tile; CommandHumanAcceptQuest reads its
        /// quest list.
        /// </summary>
        public Port CurrentPort;

        /// <summary>
        /// Holds at most three attacks once AddAttack has run; GetAttacks hands out copies of them.
        /// </summary>
        public List<Attack> Attacks;

        /// <summary>
        /// Counters that SignalCommand and SignalLocalCommand increase by one per queued command.
        /// </summary>
        public int stat_server_cmds;
        public int stat_packet_max;
        public int stat_packet_avg;
        public int stat_local_cmds;

        /// <summary>
        /// local_cmds is executed and emptied by ExecuteLocalCommands; server_cmds only grows
        /// through SignalCommand until ClearServerCommands empties it.
        /// </summary>
        public List<Command> local_cmds;
        public List<Command> server_cmds;

        /// <summary>
        /// Match this player belongs to; Init or OnDeserialization assigns it, and the constructor
        /// leaves it unset.
        /// </summary>
        public Match match;

        /// <summary>
        /// Sound started by StartMove and stopped by MoveEnd if it is still playing.
        /// </summary>
        public Cue movement_cue;


        /// <summary>
        /// Field order here must match ReadFrom exactly. Goods, Quests, money rewards and turn
        /// modifiers are not written, so the reading object keeps its own values for them.
        /// </summary>
        public virtual void WriteTo(BinaryWriter w)
        {
            w.Write(Id);
            w.Write(Name);
            w.Write(Icon);
            w.Write(BigIcon);
            w.Write(MapIcon);
            w.Write(MapIconMask);
            w.Write(MapIconMaskColor.PackedValue);
            w.Write(Speed);
            w.Write(Cargo);
            w.Write(Money);
            w.Write(VisibleRadius);
            // Attack count goes first so ReadFrom knows how many Attack records follow.
            w.Write(Attacks.Count);
            foreach (Attack a in Attacks)
            {
                a.WriteTo(w);
            }
            // Position and fast-move flag come last; ReadFrom reads them after the attacks in the
            // same order.
            w.Write(ShipX);
            w.Write(ShipY);
            w.Write(MovementIsFast);
        }
        /// <summary>
        /// Reads fields in WriteTo order, then calls OnDeserialization. That call needs
        /// AtGame.Instance.match to exist already, because the bitmaps are sized from it.
        /// </summary>
        public virtual void ReadFrom(BinaryReader r)
        {
            Id = r.ReadUInt32();
            Name = r.ReadString();
            Icon = r.ReadString();
            BigIcon = r.ReadString();
            MapIcon = r.ReadString();
            MapIconMask = r.ReadString();
            MapIconMaskColor.PackedValue = r.ReadUInt32();
            Speed = r.ReadInt32();
            Cargo = r.ReadInt32();
            Money = r.ReadInt32();
            VisibleRadius = r.ReadInt32();
            int count = r.ReadInt32();
            // The attack list is replaced, not appended to, so the reader ends up with exactly the
            // count that was written.
            Attacks = new List<Attack>();
            for (int i = 0; i < count; i++)
            {
                Attack a = new Attack();
                a.ReadFrom(r);
                Attacks.Add(a);
            }
            ShipX = r.ReadInt32();
            ShipY = r.ReadInt32();
            MovementIsFast = r.ReadBoolean();
            OnDeserialization();
        }

		/// <summary>
		/// Rebuilds state that is not serialized: empty command queues and fresh visibility arrays.
		/// Any queued commands and revealed tiles are dropped.
		/// </summary>
		public void OnDeserialization()
		{
			local_cmds = new List<Command>();
			server_cmds = new List<Command>();
			match = AtGame.Instance.match;
			// Each dimension is the map size plus a border on both sides; a 20x15 map with
			// MapBorder 2 gives a 24x19 bitmap. SetVisible adds MapBorder to ship coordinates
			// before indexing it.
			VisibleBitmap = new bool[match.MapWidth + 2 * match.MapBorder, match.MapHeight + 2 * match.MapBorder];
			VisibleBitmapMovement = new VisibleTileMovement[match.MapWidth + 2 * match.MapBorder, match.MapHeight + 2 * match.MapBorder];
		}
		/// <summary>
		/// Writes the command into a throwaway PacketWriter only to log its id and payload bytes;
		/// nothing from this writer is sent.
		/// </summary>
		public void DebugCommand(string str, Command cmd)
        {
            Log.Out(String.Format(str + ": player.Id={0} Command.Id={1}", Id, (Command.Id)cmd.id));
            PacketWriter test_writer = new PacketWriter();
            cmd.WriteTo(test_writer);
            if (test_writer.Length > 0)
            {
                Log.Out(" Command.Data=");
                // Rewinds to the start so the following ReadByte calls return the bytes just
                // written; ReadByte returns -1 at the end, which ends the loop.
                test_writer.Seek(0, SeekOrigin.Begin);
                while (true)
                {
                    int b = test_writer.BaseStream.ReadByte();
                    if (b < 0)
                        break;
                    Log.Out(String.Format("{0} ", b));
                }
            }
            Log.Out("\n");

        }
        /// <summary>
        /// Queues the command both to run on this machine and to go to the server list, so it takes
        /// effect locally and is also kept in server_cmds.
        /// </summary>
        public void SignalCommand(Command cmd)
        {
            DebugCommand("    SignalCommand", cmd);

            local_cmds.Add(cmd);
            server_cmds.Add(cmd);
            stat_local_cmds++;
            stat_server_cmds++;
        }
        /// <summary>
        /// Queues the command for local execution only; it is not added to server_cmds.
        /// </summary>
        public void SignalLocalCommand(Command cmd)
        {
            DebugCommand("    Local SignalCommand", cmd);

            local_cmds.Add(cmd);
            stat_local_cmds++;
        }
        public void ClearServerCommands()
        {
            server_cmds.Clear();
        }
        /// <summary>
        /// Runs commands in FIFO order, removing each only after Execute returns. Commands queued
        /// during Execute are appended and run in the same loop. The returned count is only the
        /// number queued on entry: 2 queued, one of which queues a third, runs 3 and returns 2.
        /// </summary>
        public int ExecuteLocalCommands()
        {
			int num_commands = local_cmds.Count;
            while (local_cmds.Count > 0)
            {
                local_cmds[0].Execute(match.Game, this);
                local_cmds.RemoveAt(0);
            }
			return num_commands;
        }
		/// <summary>
		/// Same as ExecuteLocalCommands with the count discarded; InAttack calls it to apply a
		/// just-signalled CommandFight on the host at once.
		/// </summary>
		public void FlushLocalCommands()
		{
			ExecuteLocalCommands();
		}


        /// <summary>
        /// Sets defaults but not match or the visibility arrays, so Init (or ReadFrom) must run
        /// before GetSpeed, SetVisible or any movement.
        /// </summary>
        public Player()
        {
            local_cmds = new List<Command>();
            server_cmds = new List<Command>();

			// -1 on both turn fields keeps GetSpeed from changing Speed until a command sets a
			// real turn number.
			ExtraSpeedTurn = -1;
			SlowdownTurn = -1;
            WinReward = 0;

            CursorX = 0; CursorY = 0;

            MapIcon = "player_ship_0";
            Icon = "avatar_01";
            BigIcon = "player_ship_0_big";
            Name = "Player";
            MapIconMask = "";
            Moving = false;
            // Default start tile (3,3); Init sets the Player tile flag at this spot unless the
            // position is changed first.
            ShipX = ShipY = 3;
            Speed = Global.Settings.PlayerSpeed;
            Cargo = Global.Settings.PlayerCargo;
            Money = Global.Settings.PlayerMoney;
            Goods[0] = Goods[1] = Goods[2] = 0;
            Quests = new List<Quest>();
            Attacks = new List<Attack>();
            Alive = true;
            Died = false;
            VisibleRadius = 2;
        }
		virtual public int GetIconSize()
		{
			return 256;
		}

		/// <summary>
		/// Adds the attack, then throws InvalidOperationException once the list holds more than
		/// three; the check runs after the Add.
		/// </summary>
		public void AddAttack(int level, CardDef card)
        {
            Attacks.Add(new Attack(level, card));
            if (Attacks.Count > 3)
            {
                throw new InvalidOperationException();
            }
        }
        public void ClearAttacks()
        {
            Attacks.Clear();
        }
        /// <summary>
        /// Example with Speed 5: on ExtraSpeedTurn it returns 10, on SlowdownTurn 2 (integer
        /// division), and if both fall on the same turn 10/2 = 5.
        /// </summary>
        public int GetSpeed()
        {
            int speed = Speed;

            if (match.Turn == ExtraSpeedTurn)
                speed *= 2;

			if (match.Turn == SlowdownTurn)
				speed /= 2;


            return speed;
        }
        /// <summary>
        /// Builds new Attack objects from each level and card, so combat code can remove entries
        /// from its lists without touching Attacks.
        /// </summary>
        public List<Attack> GetAttacks()
        {
            List<Attack> ret = new List<Attack>();
            foreach (Attack a in Attacks)
            {
                ret.Add(new Attack(a.level, a.card));
            }
            return ret;
        }
        /// <summary>
        /// Binds the player to a match, allocates the bordered visibility arrays and marks the
        /// ship's current tile with the Player flag so MoveEnd and GetPlayerAt can see it.
        /// </summary>
        public virtual void Init(Match m)
        {
            match = m;
            VisibleBitmap = new bool[m.MapWidth + 2 * m.MapBorder, m.MapHeight + 2 * m.MapBorder];
            VisibleBitmapMovement = new VisibleTileMovement[match.MapWidth + 2 * match.MapBorder, match.MapHeight + 2 * match.MapBorder];
            match.TileAttributes[ShipX, ShipY].Flags |= TileAttributeFlags.Player;
        }

        /// <summary>
        /// Returning null means no pad input; in FightFinished, if neither fighter has a gamepad,
        /// the result is accepted without waiting for ButtonOk.
        /// </summary>
        public virtual AtBaseGamePad GetGamepad()
        {
            return null;
        }
        public virtual bool IsPlaying()
        {
            return true;
        }

        /// <summary>
        /// Average attack level rounded up: levels 3, 4 and 4 sum to 11, and (11 + 3 - 1) / 3 = 4.
        /// </summary>
        public int DisplayLevel
        {
            get
            {
                int level = 0;
                foreach (Attack a in Attacks)
                    level += a.level;
                level = (level + Attacks.Count - 1) / Attacks.Count;
                return level;
            }
        }
        /// <summary>
        /// Index of the first attack with this type in Attacks, or -1 when none matches.
        /// </summary>
        public int GetAttackIndexByType(AttackType t)
		{
			for (int i = 0; i < Attacks.Count; i ++)
			{
				if (Attacks[i].type == t)
					return i;
			}
			return -1;
		}
        /// <summary>
        /// Never returns null; when no attack has the type, a level-0 Attack with a null card comes
        /// back instead.
        /// </summary>
        public Attack GetAttackByType(AttackType t)
        {
            foreach (Attack a in Attacks)
                if (a.type == t)
                    return a;
            return new Attack(0, null);
        }

        /// <summary>
        /// Command for a per-player effect chosen by a one-byte type; only ExtraSpeed is handled.
        /// </summary>
        public class CommandPlayerOp : Command
        {
            public enum Type
            {
                ExtraSpeed
            }
            public byte type;

            /// <summary>
            /// Parameterless form carries only the id; ReadFrom fills in the type after the command
            /// is received.
            /// </summary>
            public CommandPlayerOp()
            {
                id = (byte)Id.PlayerOp;
            }
            public CommandPlayerOp(Type t)
            {
                id = (byte)Id.PlayerOp;
                type = (byte)t;
            }

            /// <summary>
            /// Base header first, then the payload byte; ReadFrom reads in the same order.
            /// </summary>
            public override void WriteTo(PacketWriter pw)
            {
                base.WriteTo(pw);
                pw.Write(type);
            }

            public override void ReadFrom(PacketReader pr)
            {
                base.ReadFrom(pr);
                type = pr.ReadByte();
            }

            /// <summary>
            /// Unknown type values fall through the switch and do nothing.
            /// </summary>
            public override void Execute(AtGame game, Player player)
            {
                CommandPlayerOp.Type t = (CommandPlayerOp.Type)type;

                switch (t)
                {
                    case CommandPlayerOp.Type.ExtraSpeed:
                        {
                            // Sets the next turn, not the current one, so the doubled speed in
                            // GetSpeed applies to the following turn.
                            player.ExtraSpeedTurn = game.match.Turn + 1;
                        }
                        break;
                }
            }
        }


        /// <summary>
        /// Command that teleports a ship; coordinates are sent as single bytes, so values above 255
        /// are truncated by the casts in the constructor.
        /// </summary>
        public class CommandSetPlayerPosition : Command
        {
            public byte x, y;

            public CommandSetPlayerPosition()
            {
                id = (byte)Id.SetPlayerPosition;
            }
            public CommandSetPlayerPosition(int x, int y)
            {
                id = (byte)Id.SetPlayerPosition;
                this.x = (byte)x;
                this.y = (byte)y;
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

            /// <summary>
            /// Moves ship and cursor together, reveals the area around the new spot through
            /// SetVisible, then marks the destination tile with the Player flag.
            /// </summary>
            public override void Execute(AtGame game, Player player)
            {
                player.CursorX = player.ShipX = x;
                player.CursorY = player.ShipY = y;
                player.SetVisible(game.match.t);
                game.match.TileAttributes[player.ShipX, player.ShipY].Flags |= TileAttributeFlags.Player;
            }
        }
        /// <summary>
        /// Command run when a money pickup is reached; the money is granted only when the player
        /// answers the message.
        /// </summary>
        public class CommandPickupMoney : Command
        {
            public uint pickup_id;
            public int amount;

            public CommandPickupMoney()
            {
                id = (byte)Id.PickupMoney;
            }
            public CommandPickupMoney(uint pid, int a)
            {
                pickup_id = pid;
                id = (byte)Id.PickupMoney;
                amount = a;
            }


            public override void WriteTo(PacketWriter pw)
            {
                base.WriteTo(pw);
                pw.Write(pickup_id);
                pw.Write(amount);
            }

            public override void ReadFrom(PacketReader pr)
            {
                base.ReadFrom(pr);
                pickup_id = pr.ReadUInt32();
                amount = pr.ReadInt32();
            }
            public override void Execute(AtGame game, Player player)
            {
                HumanPlayer hp = player as HumanPlayer;
                Match match = game.match;
                // The tutorial hint shows at most once per match because the flag is set before
                // the message opens.
                if (match.IsTutorialActive() && ( ! match.TutorialMessageShownMoney))
                {
                    match.TutorialMessageShownMoney = true;
                    // Empty callback: closing the tutorial message has no effect on the game
                    // state.
                    Match.PlayerMessage m = match.ShowPlayerMessage(match.Game.GetText("TutorialMoney"), delegate(int choice) { }, hp);
                    m.big = true;
                }

                string msg;
                msg = String.Format(game.texts["PickupMoney"], amount);
                // signal to pick up money
                match.ShowPlayerMessage(msg, delegate(int choice)
                {
                    hp.SignalLocalCommand(new CommandGiveMoney(amount));
                    game.match.SignalLocalCommand(new CommandKillPlayer(pickup_id));
                }, hp);
            }
        }
        /// <summary>
        /// Command for a cargo pickup; it offers only as much as the hold has free and reports the
        /// rest as discarded.
        /// </summary>
        public class CommandPickupCargo : Command
        {
            public uint pickup_id;
            public int good;
            public int amount;

            public CommandPickupCargo()
            {
                id = (byte)Id.PickupCargo;
            }
            public CommandPickupCargo(uint pid, int g, int a)
            {
                pickup_id = pid;
                id = (byte)Id.PickupCargo;
                good = g;
                amount = a;
            }


            public override void WriteTo(PacketWriter pw)
            {
                base.WriteTo(pw);
                pw.Write(pickup_id);
                pw.Write(good);
                pw.Write(amount);
            }

            public override void ReadFrom(PacketReader pr)
            {
                base.ReadFrom(pr);
                pickup_id = pr.ReadUInt32();
                good = pr.ReadInt32();
                amount = pr.ReadInt32();
            }

            public override void Execute(AtGame game, Player player)
            {
                Log.Out("CommandPickupCargo.Execute: good={0} amount={1}\n", good, amount);

                HumanPlayer hp = player as HumanPlayer;
                Match match = game.match;
                if (match.IsTutorialActive() && ( ! match.TutorialMessageShownCargo))
                {
                    match.TutorialMessageShownCargo = true;
                    Match.PlayerMessage m = match.ShowPlayerMessage(match.Game.GetText("TutorialCargo"), delegate(int choice) { }, hp);
                    m.big = true;
                }

                // Free hold space. Example: Cargo 10 with Goods 3, 2 and 1 gives 4; a pickup of 6
                // becomes amount 4 with 2 discarded.
                int space = hp.Cargo - hp.Goods[0] - hp.Goods[1] - hp.Goods[2];

                int discarded = 0;
                if (amount > space)
                {
                    discarded = amount - space;
                    // Overwrites this command's own amount, so the callbacks below and later
                    // logging see the clamped value.
                    amount = space;
                }

                Log.Out("CommandPickupCargo.Execute: discarded={0} real_amount={1}\n", discarded, amount);

                // With free space the partial or full pickup message is shown; otherwise the
                // no-space branch reports the original amount, rebuilt as amount + discarded.
                if (amount > 0)
                {
                    string good_text = match.Game.texts["Good" + good];
                    string msg;
                    if (discarded > 0)
                        msg = String.Format(match.Game.texts["PickupCargoSomeSpace"], amount + discarded, good_text, amount, discarded);
                    else
                        msg = String.Format(match.Game.texts["PickupCargo"], amount, good_text);
                    match.ShowPlayerMessage(msg, delegate(int choice)
                    {
                        // The callback captures the clamped amount, so only what fits is given;
                        // the pickup is removed in both branches.
                        hp.SignalLocalCommand(new CommandGiveGood(good, amount));
                        match.SignalLocalCommand(new CommandKillPlayer(pickup_id));
                    }, hp);
                }
                else
                {
                    string good_text = match.Game.texts["Good" + good];
                    string msg = String.Format(match.Game.texts["PickupCargoNoSpace"], amount+discarded, good_text);
                    match.ShowPlayerMessage(msg, delegate(int choice)
                    {
                        match.SignalLocalCommand(new CommandKillPlayer(pickup_id));
                    }, hp);
                }
            }
        }

        /// <summary>
        /// Command for a map pickup that carries a port position; negative coordinates mean no map
        /// is left to give.
        /// </summary>
        public class CommandPickupMap : Command
        {
            public uint pickup_id;
            public int port_x;
            public int port_y;

            public CommandPickupMap()
            {
                id = (byte)Id.PickupMap;
            }
            public CommandPickupMap(uint pid, int x, int y)
            {
                pickup_id = pid;
                id = (byte)Id.PickupMap;
                port_x = x;
                port_y = y;
            }

            public override void WriteTo(PacketWriter pw)
            {
                base.WriteTo(pw);
                pw.Write(pickup_id);
                pw.Write(port_x);
                pw.Write(port_y);
            }

            public override void ReadFrom(PacketReader pr)
            {
                base.ReadFrom(pr);
                pickup_id = pr.ReadUInt32();
                port_x = pr.ReadInt32();
                port_y = pr.ReadInt32();
            }

            public override void Execute(AtGame game, Player player)
            {
                HumanPlayer hp = player as HumanPlayer;
                Match match = game.match;
                if (port_x >= 0 && port_y >= 0)
                {
                    match.ShowPlayerMessage(match.Game.texts["PickupMap"], delegate(int choice)
                    {
                        // On acceptance, reveals a radius of 4 tiles around the port, then removes
                        // the pickup.
                        hp.SignalLocalCommand(new CommandRevealMap(port_x, port_y, 4));
                        match.SignalLocalCommand(new CommandKillPlayer(pickup_id));
                    }, hp);
                }
                else
                {
                    match.ShowPlayerMessage(match.Game.texts["PickupMapNoMore"], delegate(int choice)
                    {
                        match.SignalLocalCommand(new CommandKillPlayer(pickup_id));
                    }, hp);
                }
            }
        }

        /// <summary>
        /// Command for a whirlpool pickup that moves the ship to target_x, target_y once the
        /// message is answered.
        /// </summary>
        public class CommandPickupWhirpool : Command
        {
            public uint pickup_id;
            public int target_x;
            public int target_y;

            public CommandPickupWhirpool()
            {
                id = (byte)Id.PickupWhirpool;
            }
            public CommandPickupWhirpool(uint pid, int x, int y)
            {
                pickup_id = pid;
                id = (byte)Id.PickupWhirpool;
                target_x = x;
                target_y = y;
            }

            public override void WriteTo(PacketWriter pw)
            {
                base.WriteTo(pw);
                pw.Write(pickup_id);
                pw.Write(target_x);
                pw.Write(target_y);
            }

            public override void ReadFrom(PacketReader pr)
            {
                base.ReadFrom(pr);
                pickup_id = pr.ReadUInt32();
                target_x = pr.ReadInt32();
                target_y = pr.ReadInt32();
            }

            public override void Execute(AtGame game, Player player)
            {
                HumanPlayer hp = player as HumanPlayer;
                Match match = game.match;
                if (match.IsTutorialActive() && ( ! match.TutorialMessageShownWhirpool))
                {
                    match.TutorialMessageShownWhirpool = true;
                    Match.PlayerMessage m = match.ShowPlayerMessage(match.Game.GetText("TutorialWhirpool"), delegate(int choice) { }, hp);
                    m.big = true;
                }


                    match.ShowPlayerMessage(game.texts["PickupWhirpool"], delegate(int choice)
                    {
                        // The new position is applied through a queued CommandSetPlayerPosition
                        // rather than set directly, so it runs with the other local commands.
                        hp.SignalLocalCommand(new CommandSetPlayerPosition(target_x, target_y));
                        game.match.SignalLocalCommand(new CommandKillPlayer(pickup_id));
                        // Only a non-computer human gets the camera refocused on the new position.
                        if ( ! (hp is ComputerPlayer))
                            ((match.Game.GetControlMode("GameControlMode") as GameControlMode)).FocusView();
                    }, hp);

            }
        }
        /// <summary>
        /// Command for a speed pickup that, once accepted, queues the ExtraSpeed player operation.
        /// </summary>
        public class CommandPickupExtraSpeed : Command
        {
            public uint pickup_id;

            public CommandPickupExtraSpeed()
            {
                id = (byte)Id.PickupExtraSpeed;
            }
            public CommandPickupExtraSpeed(uint pid)
            {
                pickup_id = pid;
                id = (byte)Id.PickupExtraSpeed;
            }

            public override void WriteTo(PacketWriter pw)
            {
                base.WriteTo(pw);
                pw.Write(pickup_id);
            }

            public override void ReadFrom(PacketReader pr)
            {
                base.ReadFrom(pr);
                pickup_id = pr.ReadUInt32();
            }

            public override void Execute(AtGame game, Player player)
            {
                HumanPlayer hp = player as HumanPlayer;
                Match match = game.match;
                if (match.IsTutorialActive() && (!match.TutorialMessageShownSpeed))
                {
                    match.TutorialMessageShownSpeed = true;
                    Match.PlayerMessage m = match.ShowPlayerMessage(match.Game.GetText("TutorialSpeed"), delegate(int choice) { }, hp);
                    m.big = true;
                }

                match.ShowPlayerMessage(game.texts["PickupExtraSpeed"], delegate(int choice)
                {
                    hp.SignalLocalCommand(new CommandPlayerOp(Player.CommandPlayerOp.Type.ExtraSpeed));
                    game.match.SignalLocalCommand(new CommandKillPlayer(pickup_id));
                }, hp);
            }
        }


        /// <summary>
        /// Command that adds money; a negative amount subtracts, and the total never drops below
        /// zero.
        /// </summary>
        public class CommandGiveMoney : Command
        {
            public int amount;


            public CommandGiveMoney()
            {
                id = (byte)Id.GiveMoney;
            }
            public CommandGiveMoney(int a)
            {
                id = (byte)Id.GiveMoney;
                amount = a;
            }

            
            public override void WriteTo(PacketWriter pw)
            {
                base.WriteTo(pw);
                pw.Write(amount);
            }

            public override void ReadFrom(PacketReader pr)
            {
                base.ReadFrom(pr);
                amount = pr.ReadInt32();
            }

            public override void Execute(AtGame game, Player player)
            {
                // Example: Money 30 with amount -50 gives max(0, -20) = 0.
                player.Money =  Math.Max(0, amount + player.Money);
            }
        }


        /// <summary>
        /// Command that uncovers a disc of radius r around x, y; all three values are single bytes
        /// on the wire.
        /// </summary>
        public class CommandRevealMap : Command
        {
			public byte x, y, r;

			public CommandRevealMap()
			{
				id = (byte)Id.RevealMap;
			}
			public CommandRevealMap(int x, int y, int r)
			{
				id = (byte)Id.RevealMap;
				this.x = (byte)x;
				this.y = (byte)y;
				this.r = (byte) r;
			}

            public override void WriteTo(PacketWriter pw)
			{
				base.WriteTo(pw);
				pw.Write(x);
				pw.Write(y);
                pw.Write(r);
            }

			public override void ReadFrom(PacketReader pr)
			{
				base.ReadFrom(pr);
				x = pr.ReadByte();
				y = pr.ReadByte();
				r = pr.ReadByte();
			}

			public override void Execute(AtGame game, Player player)
			{
				// Passes the coordinates unchanged to SetVisibleRadius, which indexes the bordered
				// bitmap directly.
				player.SetVisibleRadius(x, y, r);
			}
		}
		/// <summary>
		/// Command that adds goods; both the good index and the amount travel as bytes, so amounts
		/// above 255 are truncated by the casts.
		/// </summary>
		public class CommandGiveGood : Command
		{
			public byte good;
			public byte amount;
			public CommandGiveGood()
			{
				id = (byte)Id.GiveGood;
			}
			public CommandGiveGood(int g, int c)
			{
				id = (byte)Id.GiveGood;
				good = (byte)g;
				amount = (byte)c;
			}

			public override void WriteTo(PacketWriter pw)
			{
				base.WriteTo(pw);
				pw.Write(good);
				pw.Write(amount);
			}

			public override void ReadFrom(PacketReader pr)
			{
				base.ReadFrom(pr);
				good = pr.ReadByte();
				amount = pr.ReadByte();
			}

			public override void Execute(AtGame game, Player player)
			{
				// The good index must be 0 to 2, because Goods has three entries.
				player.Goods[good] = Math.Max(0, amount + player.Goods[good]);
			}
		}
		
        /// <summary>
        /// Command that moves a human's cursor; the parameterless form starts both coordinates at
        /// 255 until ReadFrom replaces them.
        /// </summary>
        public class CommandHumanCursorMove : Command
        {
            public byte x, y;
            public CommandHumanCursorMove()
            {
                x = y = 255;
                id = (byte)Id.HumanCursorMove;
            }
            public CommandHumanCursorMove(int mx, int my)
            {
                id = (byte)Id.HumanCursorMove;
                x = (byte)mx; y = (byte)my;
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

			/// <summary>
			/// Forwards to HumanPlayer.CmdCursorMove; the player passed in must be a HumanPlayer.
			/// </summary>
			public override void Execute(AtGame game, Player player)
            {
                ((player as HumanPlayer)).CmdCursorMove(x, y);
            }
        }

        public class CommandHumanTurnFinished : Command
        {
            public CommandHumanTurnFinished()
            {
                id = (byte)Id.HumanEndTurn;
            }

            /// <summary>
            /// Payload-free command; Execute forwards the end of turn to the HumanPlayer.
            /// </summary>
            public override void Execute(AtGame game, Player player)
            {
                (player as HumanPlayer).CmdTurnFinished();
            }
        }

        public class CommandHumanMove : Command
        {
            public CommandHumanMove()
            {
                id = (byte)Id.HumanMove;
            }

            /// <summary>
            /// Payload-free command that forwards to HumanPlayer.CmdMove.
            /// </summary>
            public override void Execute(AtGame game, Player player)
            {
                (player as HumanPlayer).CmdMove();
            }
        }

        public class CommandHumanMoveTowards : Command
        {
            public CommandHumanMoveTowards()
            {
                id = (byte)Id.HumanMoveTowards;
            }

            /// <summary>
            /// Payload-free command that forwards to HumanPlayer.CmdMoveTowards.
            /// </summary>
            public override void Execute(AtGame game, Player player)
            {
                (player as HumanPlayer).CmdMoveTowards();
            }
        }

        /// <summary>
        /// Carries a fighter's attack choice in one byte: bit 7 says whether the chooser is the
        /// attacker, and the low bits hold the attack index.
        /// </summary>
        public class CommandChooseAttack : Command
        {
            public byte attack;

            public CommandChooseAttack()
            {
                id = (byte)Id.ChooseAttack;
            }
            public CommandChooseAttack(bool attacker, int attack_index)
            {
                id = (byte)Id.ChooseAttack;

                // Example: attacker choosing index 2 gives 0x80 | 2 = 130; Execute reads 130 &
                // 0x07 = 2 with bit 7 set.
                this.attack = (byte)((attacker ? 0x80 : 0x00) | attack_index);
            }

            public override void WriteTo(PacketWriter pw)
            {
                base.WriteTo(pw);
                pw.Write(attack);
            }

            public override void ReadFrom(PacketReader pr)
            {
                base.ReadFrom(pr);
                attack = pr.ReadByte();
            }

            public override void Execute(AtGame game, Player player)
            {
                player.PlaySound("Confirmation");

                // Only the low three bits are kept, so indices 0 to 7 survive the round trip.
                int attack_index = attack & 0x07;
                if ((attack & 0x80) != 0)
                {
                    game.match.combat.attacker_chosen_attack = attack_index;
                    Log.Out(String.Format("CommandChooseAttack.Execute: player{0} attacker attack={1}\n", player.Id, attack_index));
                }
                else
                {
                    game.match.combat.victim_chosen_attack = attack_index;
                    Log.Out(String.Format("CommandChooseAttack.Execute: player{0} victim attack={1}\n", player.Id, attack_index));
                }
            }
        }
        /// <summary>
        /// Command carrying the host-computed result of one fight round plus both chosen attack
        /// indices, so every machine replays the same round.
        /// </summary>
        public class CommandFight : Command
        {
            public byte result;
            public byte attacker_attack;
            public byte victim_attack;

            public CommandFight()
            {
                id = (byte)Id.Fight;
            }
            public CommandFight(Combat.FightResult res, int attacker_attack, int victim_attack) 
			{
				id = (byte)Id.Fight;
				result = (byte)res;
                // Rejects negative indices, which would otherwise become large values in the byte
                // casts below.
                if (attacker_attack < 0 || victim_attack < 0)
                {
                    throw new InvalidOperationException("Bad attacks in CommanFight.CommanFight");
                }
				this.attacker_attack = (byte)attacker_attack;
				this.victim_attack = (byte)victim_attack;
			}

            public override void WriteTo(PacketWriter pw)
            {
                base.WriteTo(pw);
                pw.Write(result);
                pw.Write(attacker_attack);
                pw.Write(victim_attack);
            }

            public override void ReadFrom(PacketReader pr)
            {
                base.ReadFrom(pr);
                result = pr.ReadByte();
                attacker_attack = pr.ReadByte();
                victim_attack = pr.ReadByte();
            }

            public override void Execute(AtGame game, Player player)
            {
                Log.Out(String.Format("CommandFight.Execute: Result={0} attacker_attack={1} victim_attack={2}\n",
                    (Combat.FightResult)result, attacker_attack, victim_attack));
                Combat c = game.match.combat;
                Combat.FightResult r = (Combat.FightResult)result;

				// Replays the round: set the cards to draw, apply the result, reset the sound
				// flag, and move to the animation state (or SilentAfterFight for silent combats).
				c.SetDrawAttacks();
                c.Fight(r, attacker_attack, victim_attack);
                c.sounds_played = false;
                c.ChangeState(game.match.combat.Silent ? Combat.State.SilentAfterFight : Combat.State.FightAnimation);
                // Both choices go back to -1 so the next PlayerInput state asks each side again.
                c.attacker_chosen_attack = -1;
                c.victim_chosen_attack = -1;
            }
        }

        

        /// <summary>
        /// Command that opens combat between the executing player (the attacker) and the player
        /// whose Id is in Victim.
        /// </summary>
        public class CommandStartFight : Command
        {
            public uint Victim;

            public CommandStartFight()
            {
                id = (byte)Id.StartFight;
            }
            public CommandStartFight(uint victim)
            {
                id = (byte)Id.StartFight;
                Victim = victim;
            }
            public override void WriteTo(PacketWriter pw)
            {
                base.WriteTo(pw);
                pw.Write(Victim);
            }

            public override void ReadFrom(PacketReader pr)
            {
                base.ReadFrom(pr);
                Victim = pr.ReadUInt32();
            }

            public override void Execute(AtGame game, Player player)
			{
                Log.Out(String.Format("CommandStartFight.Execute: Victim={0}\n", Victim));

				// Looks up the victim by Id on each machine, because only the Id is transmitted.
				Player victim = game.match.GetPlayerById(Victim);
                // Switches the match state before creating the Combat; the combat object is
                // replaced on every start.
                game.match.ChangeState(Match.State.PlayerAttack);
                game.match.combat = new Combat(game.match, player, victim);
                game.match.ShowAttackScreenStartTime = game.RealTime;

                // Notifies the attacker's and the victim's hooks; PlaySound below is heard only on
                // the machine where CanPlaySounds is true.
                player.AttackStarted();
                victim.Attacked(player);

                player.PlaySound("FightingWindowOpen");
                victim.PlaySound("FightingWindowOpen");
			}
        }

        public class CommandEndMove : Command
        {
            public CommandEndMove()
            {
                id = (byte)Id.EndMove;
            }

            /// <summary>
            /// Ends movement on every machine; Move signals this only on the host.
            /// </summary>
            public override void Execute(AtGame game, Player player)
            {
                player.MoveEnd();
            }
        }
        /// <summary>
        /// Command that starts a move along a path; fast marks a move that reveals the whole path
        /// at once.
        /// </summary>
        public class CommandStartMove : Command
        {
            private MapPath path;
            private bool fast;

            public CommandStartMove()
            {
                id = (byte)Id.StartMove;
			}
            public CommandStartMove(MapPath mp, bool fast)
            {
                id = (byte)Id.StartMove;
                // The path is cloned so later changes to the caller's MapPath cannot alter the
                // queued command.
                path = mp.Clone();
                this.fast = fast;
            }


            public override void WriteTo(PacketWriter pw)
            {
                base.WriteTo(pw);

                pw.Write(fast);

                // Count and coordinates are sent as ushorts, so a path holds at most 65535 points
                // with coordinates 0 to 65535.
                pw.Write((ushort)path.points.Count);
                for (int i = 0; i < path.points.Count; ++i)
                {
                    pw.Write((ushort)path.points[i].x);
                    pw.Write((ushort)path.points[i].y);
                }
            }

            public override void ReadFrom(PacketReader pr)
            {
                base.ReadFrom(pr);
                fast = pr.ReadBoolean();
                // Builds a new MapPath on read and fills it in the order the points were written.
                path = new MapPath();
                ushort count = pr.ReadUInt16();
                for (int i = 0; i < count; ++i)
                {
                    ushort x = pr.ReadUInt16();
                    ushort y = pr.ReadUInt16();
                    path.points.Add(new MapPathPoint(x, y));
                }
            }

            public override void Execute(AtGame game, Player player)
            {
                player.StartMove(path, fast);
            }
        }
        public class CommandPlayerDone : Command
        {
            public CommandPlayerDone()
            {
                id = (byte)Id.PlayerDone;
            }

            /// <summary>
            /// Forwards to the match, which decides what happens when a player is done.
            /// </summary>
            public override void Execute(AtGame game, Player player)
            {
                game.match.PlayerDone();
            }
        }

        /// <summary>
        /// Command that sells one row of the port trade menu for a human player.
        /// </summary>
        public class CommandHumanSell : Command
        {
            private byte row;
            public CommandHumanSell()
            {
                id = (byte)Id.HumanSell;
            }
            public CommandHumanSell(int row)
            {
                id = (byte)Id.HumanSell;
                this.row = (byte)row;
            }

            public override void WriteTo(PacketWriter pw)
            {
                base.WriteTo(pw);
                pw.Write(row);
            }
            public override void ReadFrom(PacketReader pr)
            {
                base.ReadFrom(pr);
                row = pr.ReadByte();
            }

            public override void Execute(AtGame game, Player player)
            {
                HumanPlayer hp = player as HumanPlayer;
                // A negative return from Sell means the sale was refused, and the error sound
                // plays instead of the sell sound.
                if (hp.Sell(row) < 0)
                    player.PlaySound("ErrorWarning");
                else
                    player.PlaySound("Sell");

                // The dirty flags are set whether or not the sale succeeded.
                hp.PortTradeMenuDirty = true;
                game.match.IslandsDirty = true;
            }
        }
        /// <summary>
        /// Command that buys one row of the port trade menu; it mirrors CommandHumanSell using Buy.
        /// </summary>
        public class CommandHumanBuy : Command
        {
            private byte row;
            public CommandHumanBuy()
            {
                id = (byte)Id.HumanBuy;
            }
            public CommandHumanBuy(int row)
            {
                id = (byte)Id.HumanBuy;
                this.row = (byte)row;
            }

            public override void WriteTo(PacketWriter pw)
            {
                base.WriteTo(pw);
                pw.Write(row);
            }
            public override void ReadFrom(PacketReader pr)
            {
                base.ReadFrom(pr);
                row = pr.ReadByte();
            }

            public override void Execute(AtGame game, Player player)
            {
                HumanPlayer hp = player as HumanPlayer;
                if (hp.Buy(row) < 0)
                    player.PlaySound("ErrorWarning");
                else
                    player.PlaySound("Buy");

                hp.PortTradeMenuDirty = true;
                game.match.IslandsDirty = true;
            }
        }

        /// <summary>
        /// Command that accepts the quest at a given index in the current port's list.
        /// </summary>
        public class CommandHumanAcceptQuest : Command
        {
            private byte index;
            public CommandHumanAcceptQuest()
            {
                id = (byte)Id.HumanAcceptQuest;
            }
            public CommandHumanAcceptQuest(int i)
            {
                id = (byte)Id.HumanAcceptQuest;
                index = (byte) i;
            }

            public override void WriteTo(PacketWriter pw)
            {
                base.WriteTo(pw);
                pw.Write(index);
            }
            public override void ReadFrom(PacketReader pr)
            {
                base.ReadFrom(pr);
                index = pr.ReadByte();
            }

            public override void Execute(AtGame game, Player player)
            {
                HumanPlayer hp = player as HumanPlayer;
                // Indices past the end of the port's quest list are ignored without any message.
                if (index < hp.CurrentPort.Quests.Count)
                {
                    Quest q = hp.CurrentPort.Quests[index];
                    int result = q.AcceptByPlayer(hp);
                    if (result >= 0)
                    {
                        player.PlaySound("Confirmation");
                    }
                    else
                    {
                        player.PlaySound("ErrorWarning");
                        string msg;
                        // A result of -1 means the quest was already accepted; any other negative
                        // result is reported as the quest limit.
                        switch (result)
                        {
                            case -1:
                                msg = game.GetText("QuestAlreadyAccepted");
                                break;
                            default:
                                msg = game.GetText("QuestAcceptLimit");
                                break;


                        }

                        game.match.ShowPlayerMessage(msg, delegate(int choice)
                        {
                            // Closing the error message puts the match back into the in-port
                            // state.
                            game.match.ChangeState(Match.State.PlayerInPort);
                        }, player);
                    }
                }
            }
        }
        /// <summary>
        /// Command that applies the upgrade at a given index and handles the moment all three
        /// artefact bits become set.
        /// </summary>
        public class CommandHumanUpgrade : Command
        {
            private byte index;
            public CommandHumanUpgrade()
            {
                id = (byte)Id.HumanUpgrade;
            }
            public CommandHumanUpgrade(int i)
            {
                id = (byte)Id.HumanUpgrade;
                index = (byte)i;
            }

            public override void WriteTo(PacketWriter pw)
            {
                base.WriteTo(pw);
                pw.Write(index);
            }
            public override void ReadFrom(PacketReader pr)
            {
                base.ReadFrom(pr);
                index = pr.ReadByte();
            }

            public override void Execute(AtGame game, Player player)
            {
                HumanPlayer hp = player as HumanPlayer;
                if (hp.Upgrade(index))
                {
                    player.PlaySound("Confirmation");
                }
                else
                {
                    player.PlaySound("ErrorWarning");
                }

                // 7u is the three low bits of ArtefactMask all set; AllArtefactsFound stops the
                // message from repeating for this player.
                if (!hp.AllArtefactsFound && (hp.ArtefactMask == 7u))
                {
                    Match match = game.match;
                    if (match.IsTutorialActive() && (!match.TutorialMessageShownAllArtefacts))
                    {
                        match.TutorialMessageShownAllArtefacts = true;
                        Match.PlayerMessage m = match.ShowPlayerMessage(match.Game.GetText("TutorialAllArtefacts"), delegate(int choice) { }, hp);
                        m.big = true;
                    }

                    game.match.ShowPlayerMessage(game.GetText("AllArtefactsFound"), null, hp);
                    hp.AllArtefactsFound = true;
                    // Only the host spawns the final monster, and only once per match; the spawn
                    // and the announcement reach other machines as signalled commands.
                    if (game.IsHost && ( ! game.match.AllArtefactsFound))
                    {
                        game.match.AllArtefactsFound = true;
                        Monster m = game.match.Map.AddFinalMonster();
                        m.match = game.match;
                        game.match.SignalCommand(new CommandSpawnMonster(m));
                        game.match.SignalCommand(new CommandAllArtefactsFound(m.ShipX, m.ShipY));
                    }
                }
            }
        }

        public virtual void TurnStarted()
        {
        }
        public virtual void TurnFinished()
        {
        }

        // tactics
        public int FindBestAttack(bool attacker, Combat combat)
        {
            // Picks the attack lists for this side and the opposing side from the combat,
            // depending on the role.
            List<Attack> my_attacks_left = attacker ? combat.attacker_attacks_left : combat.victim_attacks_left;
            List<Attack> enemy_attacks_left = attacker ? combat.victim_attacks_left : combat.attacker_attacks_left;

            int best_attack = 0;
            float best_attack_p = 0;

            // Half the time the choice maximises this side's average win chance; otherwise it
            // takes the other path below. Each call draws from match.Rnd.
            if (match.Rnd.NextDouble() < 0.5)
            {
                List<ProbabilityIndex> attack_probabilities = new List<ProbabilityIndex>();
                for (int i = 0; i < my_attacks_left.Count; ++i)
                {
                    Attack my_attack = my_attacks_left[i];
                    float win_p = 0;
                    foreach (Attack their_attack in enemy_attacks_left)
                    {
                        float attack_win_p = GetWinProbability(my_attack, their_attack);
                        // Averages over the enemy's remaining attacks: against two attacks with
                        // 0.6 and 0.4 the sum is 0.5*0.6 + 0.5*0.4 = 0.5.
                        win_p += 1.0f / enemy_attacks_left.Count * attack_win_p;
                    }
                    if (win_p > best_attack_p)
                    {
                        best_attack_p = win_p;
                    }
                    attack_probabilities.Add(new ProbabilityIndex(win_p, i));
                }
                // Keeps only the attacks tied for the best average and picks one of them at
                // random; if every average is 0 they all stay.
                attack_probabilities.RemoveAll(i => i.p < best_attack_p);
                best_attack = attack_probabilities[match.Rnd.Next(attack_probabilities.Count)].index;
            }
            else
            {
                // Scores each enemy attack by its average chance against this side's remaining
                // attacks, to find the enemy's strongest option.
                float beat_p = 0;
                List<ProbabilityIndex> defend_probabilities = new List<ProbabilityIndex>();
                for (int i = 0; i < enemy_attacks_left.Count; ++i)
                {
                    Attack their_attack = enemy_attacks_left[i];
                    float win_p = 0;
                    foreach (Attack my_attack in my_attacks_left)
                    {
                        float attack_win_p = GetWinProbability(their_attack, my_attack);
                        win_p += 1.0f / enemy_attacks_left.Count * attack_win_p;
                    }
                    if (win_p > beat_p)
                    {
                        beat_p = win_p;
                    }
                    defend_probabilities.Add(new ProbabilityIndex(win_p, i));
                }
                defend_probabilities.RemoveAll(i => i.p < beat_p);

                int best_defense = defend_probabilities[match.Rnd.Next(defend_probabilities.Count)].index;
                Attack their_best_attack = enemy_attacks_left[best_defense];

                // compare with available attacks
                List<ProbabilityIndex> attack_probabilities = new List<ProbabilityIndex>();
                float best_prob = 0.0f;
                // Scores this side's attacks the same way as the first branch; best_attack_p is
                // still 0 on this path.
                int randomAttack = match.Rnd.Next(my_attacks_left.Count);
                for (int i = 0; i < my_attacks_left.Count; ++i)
                {
                    Attack my_attack = my_attacks_left[i];
                    float win_p = 0;
                    foreach (Attack their_attack in enemy_attacks_left)
                    {
                        float attack_win_p = GetWinProbability(my_attack, their_attack);
                        win_p += 1.0f / enemy_attacks_left.Count * attack_win_p;
                    }
                    if (win_p > best_prob)
                    {
                        best_prob = win_p;
                    }
                    attack_probabilities.Add(new ProbabilityIndex(win_p, i));
                }
                if (best_prob >= best_attack_p)
                {
                    // Draws from every entry of attack_probabilities, because this list is not
                    // narrowed to the best ones.
                    best_attack = attack_probabilities[match.Rnd.Next(attack_probabilities.Count)].index;
                }
            }
            return best_attack;
        }
        /// <summary>
        /// Always returns -1. On the host or offline (ns null) it computes a choice and signals
        /// CommandChooseAttack, whose Execute stores the index in the combat; a client waits for
        /// the host's command.
        /// </summary>
        virtual public int ChooseAttack(bool attacker, Combat combat)
        {
            if (match.Game.ns == null || match.Game.ns.IsHost == true)
            {
                int best_attack = FindBestAttack(attacker, combat);
                SignalCommand(new CommandChooseAttack(attacker, best_attack));
                // server
                // the signaled command will transfer the command on both host and clients
                // if game is offline or is not host then its result will be returned and processed
                // otherwise it returned -1 and we wait for the next call, after signalled command arrive
                return -1;
            }
            else
            {
                // client
                // the signaled command will transfer the command on both host and clients
                // if game is offline or is not host then its result will be returned and processed
                // otherwise it returned -1 and we wait for the next call, after signalled command arrive
                return -1;
            }
        }

        // match status
        public virtual void AttackWon(Player winner)
        {

        }
        /// <summary>
        /// Losing a fight ends in Destroy, which clears Alive.
        /// </summary>
        public virtual void AttackLost(Player winner)
        {
            Destroy();
        }
        /// <summary>
        /// Builds the loss text: against a Monster, one entry per good with a positive decrease;
        /// for a human with a negative WinReward, the money lost as a positive number.
        /// </summary>
        public virtual void BuildLooserMsg(Player winner)
        {
            LooserMsg = "";

            // monsters take artefacts decreased by current level
            if (winner is Monster)
            {
                for (int i = 0; i < 3; i++)
                {
                    int decrease = HumanPlayer.MonsterAttackGoodDecrease(Goods[i]);
                    if (decrease > 0)
                    {
                        if (LooserMsg.Length > 0)
                            LooserMsg += ", ";
                        LooserMsg += String.Format("-{0} {1}", decrease, match.Game.texts[String.Format("Good{0}", i)]);
                    }
                }
            }

            if ((this as HumanPlayer) != null && (this as HumanPlayer).WinReward < 0)
            {
                if (LooserMsg.Length > 0)
                    LooserMsg += ", ";
                // WinReward -40 is shown as 40 in the formatted money-loss text.
                LooserMsg += String.Format(match.Game.GetText("LooserMoneyMsg"), -(this as HumanPlayer).WinReward);
            }

        }

        /// <summary>
        /// Returns the gamertag of the signed-in gamer at this index, or a numbered fallback that
        /// counts from 1, such as Player2 for PlayerIndex.Two.
        /// </summary>
        static public string GetSignedInPlayerName(PlayerIndex player_index)
        {
            SignedInGamer g = SignedInGamer.SignedInGamers[player_index];
            if (g == null)
                return String.Format("Player{0}", (int)player_index + 1);

            return g.Gamertag;
        }

        /// <summary>
        /// Only a human winner earns a reward, based on the victim's total attack levels; a human
        /// victim pays that amount, up to their Money.
        /// </summary>
        public virtual void UpdateWinReward(Player victim)
        {
            if (this as HumanPlayer != null)
            {
                int sum_levels = 0;
                foreach (Attack a in victim.Attacks)
                    sum_levels += a.level;

                if (victim as HumanPlayer != null)
                {
                    // Rounds to nearest: levels 2, 3 and 3 sum to 8, and at 2.6 per level
                    // (int)(20.8 + 0.5) = 21; a victim with 15 money caps it at 15.
                    int points = (int)(sum_levels * Global.Settings.HumanPlayerWinRewardPerLevel + 0.5f);
                    points = Math.Min(points, (victim as HumanPlayer).Money);
                    WinReward += points;
                    (victim as HumanPlayer).WinReward -= points;
                }
                else
                {
                    WinReward += (int)(sum_levels * Global.Settings.PlayerWinRewardPerLevel + 0.5f);
                }
            }
        }

        /// <summary>
        /// Win chance is my strength over the combined strength; a level-0 attack gets no type
        /// bonus.
        /// </summary>
        static public float GetWinProbability(Attack my_attack, Attack enemy_attack)
        {
            int my_bonus = Combat.GetBonus(my_attack.type, enemy_attack.type);
            int enemy_bonus = Combat.GetBonus(enemy_attack.type, my_attack.type);

            double my_strength = my_attack.level + (my_attack.level > 0 ? my_bonus : 0);
            double enemy_strength = enemy_attack.level + (enemy_attack.level > 0 ? enemy_bonus : 0);

            // Level is added a second time, so strength is 2*level + bonus: level 3 with bonus 1
            // gives 7, against level 2 with no bonus gives 4, so 7/11 is about 0.636.
            my_strength += my_attack.level;
            enemy_strength += enemy_attack.level;

            return (float)my_strength / (float)(my_strength + enemy_strength);
        }


        

        // current status
        public class VisibleTileMovement
        {
            /// <summary>
            /// Float fields set by the constructor and stored per tile in VisibleBitmapMovement.
            /// </summary>
            public float t;
            public float dx;
            public float dy;

            public VisibleTileMovement(float t, float dx, float dy)
            {
                this.t = t; this.dx = dx; this.dy = dy;
            }
        }


        //move
        public int ShipX, ShipY;

        // possibile da muovere, ovvero finita il ciclo precedente
        public bool Moving;

        // se moving true allora xxMoveY seguono il movimento
        public float MovementX, MovementY;

		/// <summary>
		/// True for each tile already revealed; indices include MapBorder on every side, so ship
		/// coordinates need the border added.
		/// </summary>
		public bool[, ] VisibleBitmap;

        // array with movement history
        public VisibleTileMovement[,] VisibleBitmapMovement;

        // punti del percorso
        public MapPath MovementPath;

        //quando cominciato
        public double MovementStart;

        // fast moving => set revealed at each position
        public bool MovementIsFast;

        /// <summary>
        /// CursorX and CursorY follow the ship on teleports and at the end of moves; Move clears
        /// CurrentCursor on every frame.
        /// </summary>
        public string CurrentCursor;
        public int CursorX, CursorY;

		/// <summary>
		/// Second-to-last point of the last completed path, which MoveEnd records.
		/// </summary>
		public MapPathPoint LastPosition;

		public bool IsCurrentPlayer()
		{
			return match.GetCurrentPlayer() == this;
		}
		
		public bool IsCurrentHumanPlayer()
		{
            Player current_player = match.GetCurrentPlayer();
			return (current_player == this) && (current_player as HumanPlayer != null);
		}

        /// <summary>
        /// In a network game it also requires this player to be the Tag of the first local gamer,
        /// so only one machine treats the current human as local.
        /// </summary>
        public bool IsCurrentLocalHumanPlayer()
        {
            Player current_player = match.GetCurrentPlayer();
            if (match.Game.NetIsOk)
            {
                // network game
                Player local_player = match.Game.ns.LocalGamers[0].Tag as Player;
                return (current_player == this) && (current_player as HumanPlayer != null) &&
                    ! (current_player is ComputerPlayer) && (local_player == this);
            }
            else
            {
                // single player game
                return (current_player == this) && (current_player as HumanPlayer != null) &&
                    ! (current_player is ComputerPlayer);
            }
        }

        /// <summary>
        /// Only the local, non-computer human passes, so sounds that combat plays on both fighters
        /// are heard once per machine.
        /// </summary>
        public bool CanPlaySounds()
        {
            if (match.Game.NetIsOk)
            {
                // network game
                Player local_player = match.Game.ns.LocalGamers[0].Tag as Player;
                return (local_player == this) && (this as HumanPlayer != null) &&
                    !(this is ComputerPlayer);
            }
            else
            {
                // single player game
                return (this as HumanPlayer != null) &&
                    !(this is ComputerPlayer);
            }
        }
        public void PlaySound(string name)
        {
            if (CanPlaySounds())
                match.Game.PlaySoundCue(name);
        }

        public virtual void Destroy()
        {
            Alive = false;
        }
        /// <summary>
        /// Sets Died, and clears the tile's Player flag only when no other player is still on that
        /// tile.
        /// </summary>
        public virtual void Destroyed()
        {
            Died = true;

            // only one player may reset the flag (otherwise it could wipe out stuff when some pickup bounces two or more players)
            if (match.GetPlayerAt(ShipX, ShipY, this) == null)
            {
                match.TileAttributes[ShipX, ShipY].Flags &= ~TileAttributeFlags.Player;
            }
        }
		/// <summary>
		/// Hook called once for each tile the first time SetVisibleRadius reveals it, with the
		/// centre and radius of that reveal.
		/// </summary>
		public virtual void NewTileVisible(int tx, int ty, int x, int y, int r)
		{
		}
		
		public bool IsInPort()
		{
			return match.TileAttributes[ShipX, ShipY].Flags.HasFlag(TileAttributeFlags.Port);
		}

        /// <summary>
        /// While moving, uses the truncated interpolated position, so 4.9 counts as tile 4; the
        /// MapBorder offset turns map coordinates into bitmap indices.
        /// </summary>
        virtual public void SetVisible(double t)
        {
            int tx;
            int ty;
            if (Moving)
            {
                tx = (int)MovementX;
                ty = (int)MovementY;
            }
            else
            {
                tx = ShipX;
                ty = ShipY;
            }

            tx += match.MapBorder;
            ty += match.MapBorder;

            SetVisibleRadius(tx, ty, VisibleRadius);
        }

        /// <summary>
        /// Reveals a disc with dx²+dy² &lt;= r², clipped to the bitmap; radius 2 covers 13 tiles,
        /// and NewTileVisible fires only for tiles that were still hidden.
        /// </summary>
        public virtual void SetVisibleRadius(int start_x, int start_y, int radius)
        {
            for (int dy = -radius; dy <= radius; dy++)
            {
                for (int dx = -radius; dx <= radius; dx++)
                {
                    if (dx * dx + dy * dy <= radius * radius)
                    {
                        int x = start_x + dx;
                        int y = start_y + dy;
                        if (x >= 0 && y >= 0 && x < VisibleBitmap.GetLength(0) && y < VisibleBitmap.GetLength(1))
                        {
                            if (!VisibleBitmap[x, y])
                            {
                                VisibleBitmap[x, y] = true;
                                NewTileVisible(x, y, start_x, start_y, radius);
                            }
                        }
                    }
                }
            }
        }


        //player state

        public virtual void Control()
        {
            // The base player does nothing in its turn and reports itself done at once.
            match.PlayerDone();
        }
        public virtual void PlayerEnteredPort()
        {
        }

        public virtual void AttackStarted()
        {

        }
        public virtual void AttackFinished()
        {

        }

        public virtual void MoveStarted()
        {

        }
        public virtual void MoveFinished()
        {

        }

        public virtual void Attacked(Player attacker)
        {

        }

        /// <summary>
        /// Path points covered per unit of match.t; Move uses it to time and interpolate a non-fast
        /// move.
        /// </summary>
        public virtual double GetVisualMovementSpeed()
        {
            return 6;
        }

        /// <summary>
        /// Order matters: the state changes first, the start time and path are stored for Move, the
        /// start area is revealed, and the Player flag is cleared from the tile being left.
        /// GetMovementCue must return a cue, because Play is called on it.
        /// </summary>
        public virtual void StartMove(MapPath move_path, bool fast_move)
        {
            match.ChangeState(Match.State.PlayerShipMovement);
            MovementPath = move_path;
            MovementStart = match.t;
            MovementIsFast = fast_move;
            SetVisible(match.t);
            match.TileAttributes[ShipX, ShipY].Flags &= ~TileAttributeFlags.Player;
            movement_cue = GetMovementCue();
            movement_cue.Play();
            MoveStarted();
        }

        /// <summary>
        /// Finishes a move on every machine: stops the cue, places the ship at the path's last
        /// point, reveals around it, then reacts to the tile in priority order: port, pickup,
        /// another player, otherwise nothing.
        /// </summary>
        public virtual void MoveEnd()
        {
			AtGame game = match.Game;

            if (movement_cue != null)
                if (movement_cue.IsPlaying)
                {
                    movement_cue.Stop(AudioStopOptions.Immediate);
                    movement_cue = null;
                }

            match.ChangeState(Match.State.PlayerControl);
            ShipX = CursorX = MovementPath.points[MovementPath.points.Count - 1].x;
            ShipY = CursorY = MovementPath.points[MovementPath.points.Count - 1].y;
            // Reads the second-to-last point, so the path must hold at least two points.
            LastPosition = new MapPathPoint(MovementPath.points[MovementPath.points.Count - 2].x, MovementPath.points[MovementPath.points.Count - 2].y);
            Moving = false;
			SetVisible(match.t);
            // The ship's own Player flag is set here, so the Player branch below looks for a
            // different occupant through GetPlayerAt with this player excluded.
            match.TileAttributes[ShipX, ShipY].Flags |= TileAttributeFlags.Player;

            TileAttributeFlags f = match.TileAttributes[ShipX, ShipY].Flags;
            if (f.HasFlag(TileAttributeFlags.Port))
            {
                match.ChangeState(Match.State.PlayerInPort);
                PlaySound("TradingWindowOpen");
                CurrentPort = game.match.GetPortAt(ShipX, ShipY);
                PlayerEnteredPort();
            }
            else if (f.HasFlag(TileAttributeFlags.Pickup))
			{
                Pickup p = match.GetPlayerAt(ShipX, ShipY, this) as Pickup;
                if (p != null)
                {
                    // Only the host triggers the pickup; other machines learn of it through the
                    // commands that Taken signals.
                    if (match.Game.IsHost)
                        p.Taken(this);
                }
				MoveFinished();
			}
			else if (f.HasFlag(TileAttributeFlags.Player))
			{
				Player o = match.GetPlayerAt(ShipX, ShipY, this);
				if (o != null)
				{
					// Landing on another player's tile starts a fight, signalled by the host only;
					// MoveFinished is not called on this path or on the port path.
					if (match.Game.IsHost)
						SignalCommand(new CommandStartFight(o.Id));
				}
                else
                {
                    // should occurr when it bounces back on same tile
                    MoveFinished();
                }
			}
			else
			{
				MoveFinished();
			}
        }

        /// <summary>
        /// Called each frame during movement. A fast move reveals the whole path and ends at once;
        /// otherwise it interpolates the ship along the path until the travel time runs out. In
        /// both cases only the host signals CommandEndMove.
        /// </summary>
        public virtual void Move()
        {
			AtGame game = match.Game;
            CurrentCursor = null;

            double visual_speed = GetVisualMovementSpeed();
            if (MovementIsFast)
            {
                SetVisible(match.t);
                // we need to reveal fast path on all devices, otherwise different players have different gameplay on different platforms
                foreach (MapPathPoint p in MovementPath.points)
                {
                    SetVisibleRadius(p.x + match.MapBorder, p.y + match.MapBorder, VisibleRadius);
                }
                if (game.IsHost)
                {
                    SignalCommand(new CommandEndMove());
                }
            }
            else
			if (match.t > MovementStart + (MovementPath.points.Count - 1) / visual_speed)
            {
                if (game.IsHost)
				{
                    SignalCommand(new CommandEndMove());
                }
            }
            else
            {
                Moving = true;
                // Example: at speed 6 and 0.25 units elapsed, moved_path is 1.5, so the ship is
                // halfway between points 1 and 2.
                double moved_path = (match.t - MovementStart) * visual_speed;

                int left_index = (int)Math.Floor(moved_path);
                MapPathPoint left = MovementPath.points[left_index];
                if (left_index + 1 < MovementPath.points.Count)
                {
                    MapPathPoint right = MovementPath.points[left_index + 1];
                    double perc = moved_path - left_index;

                    MovementX = (float)(left.x + (right.x - left.x) * perc);
                    MovementY = (float)(left.y + (right.y - left.y) * perc);
                }
                else
                {
                    // At exactly the last index there is no next point, so the ship snaps to the
                    // final point.
                    MovementX = MovementPath.points[MovementPath.points.Count - 1].x;
                    MovementY = MovementPath.points[MovementPath.points.Count - 1].y;
                }

                SetVisible(match.t);
            }
        }

        public virtual void InPort()
        {
		}

        /// <summary>
        /// Runs the combat state machine for one frame and returns early for anyone but the
        /// attacker or the victim.
        /// </summary>
        public virtual void InAttack()
        {
			AtGame game = match.Game;
			Combat combat = match.combat;

			if (combat.attacker != this && combat.victim != this)
				return;

            switch (combat.state)
            {
                case Combat.State.PlayerInput:
                    {
						combat.ClearDrawAttacks();

                        // With simultaneous input both sides are asked in the same frame;
                        // otherwise attacker_input alternates and flips once the current side has
                        // a choice.
                        if (combat.simultaneous_input)
                        {
                            if (combat.attacker_chosen_attack < 0)
                            {
                                int attack = combat.attacker.ChooseAttack(true, combat);
                                // A non-negative return is stored at once; -1 leaves the slot for
                                // CommandChooseAttack to fill when it executes.
                                if (attack >= 0)
                                    combat.attacker_chosen_attack = attack;
                            }


                            if (combat.victim_chosen_attack < 0)
                            {
                                int attack = combat.victim.ChooseAttack(false, combat);
                                if (attack >= 0)
                                    combat.victim_chosen_attack = attack;
                            }
                        }
                        else if (combat.attacker_input)
                        {
                            int attack = combat.attacker.ChooseAttack(true, combat);
                            if (attack >= 0)
                                combat.attacker_chosen_attack = attack;
                            if (combat.attacker_chosen_attack >= 0)
                                combat.attacker_input = !combat.attacker_input;
                        }
                        else
                        {
                            int attack = combat.victim.ChooseAttack(false, combat);
                            if (attack >= 0)
                                combat.victim_chosen_attack = attack;
                            if (combat.victim_chosen_attack >= 0)
                                combat.attacker_input = !combat.attacker_input;
                        }
                        // The round starts only when both choices are known, so this state repeats
                        // every frame until then.
                        if (combat.attacker_chosen_attack >= 0 && combat.victim_chosen_attack >= 0)
                        {
                            combat.last_fight_start = match.t;
                            combat.ChangeState(Combat.State.Fight);
                        }
                    }
                    break;
                case Combat.State.Fight:
                    {
                        // server doesn't need to get fight result from second round of attack, but we need to play the round for sync and random number gen reasons
                        if (game.IsHost && combat.attacker == this)
                        {
							Combat.FightResult res = combat.FightCompute();
							SignalCommand(new CommandFight(res, combat.attacker_chosen_attack, combat.victim_chosen_attack));
                            // Runs the queued CommandFight on the host right away, so its Fight
                            // call and state change happen before the state is set again below.
                            FlushLocalCommands();   // allow in-between fights to execute without putting clients into irregular state
							combat.sounds_played = false;
                            combat.ChangeState(combat.Silent ? Combat.State.SilentAfterFight : Combat.State.FightAnimation);
                        }
					}
                    break;
                case Combat.State.FightAnimation:
                    {
                        double dt = match.t - combat.state_change_t;
                        // The win and lose sounds play once, after the cards have moved, and only
                        // on machines where CanPlaySounds is true.
                        if (!combat.sounds_played && dt > Combat.FIGHT_ANIMATION_CARD_MOVE)
                        {
                            combat.sounds_played = true;
                            Attack attacker_attack = combat.last_attacker_attack;
                            Attack victim_attack = combat.last_victim_attack;

                            if (combat.last_fight_result == Combat.FightResult.AttackerWon)
                            {
                                combat.attacker.PlaySound(attacker_attack.card.Sound);
                                combat.attacker.PlaySound(victim_attack.card.Sound + "_lose");
                                combat.victim.PlaySound(attacker_attack.card.Sound);
                                combat.victim.PlaySound(victim_attack.card.Sound + "_lose");
                            }
                            else
                            {
                                combat.attacker.PlaySound(attacker_attack.card.Sound + "_lose");
                                combat.attacker.PlaySound(victim_attack.card.Sound);
                                combat.victim.PlaySound(attacker_attack.card.Sound + "_lose");
                                combat.victim.PlaySound(victim_attack.card.Sound);
                            }
                        }

                        // The animation state lasts 2.8 units of match.t before the wait state.
                        if (dt > 2.8)
                        {
                            combat.ChangeState(Combat.State.WaitAfterFight);
                        }
                    }
                    break;
                case Combat.State.SilentAfterFight:
                case Combat.State.WaitAfterFight:
                    {
                        double dt = match.t - combat.state_change_t;
                        // A silent combat skips the wait; otherwise the wait lasts
                        // WAIT_AFTER_FIGHT after the state change.
                        if (combat.Silent || dt > Combat.WAIT_AFTER_FIGHT)
                        {
                            // Combat is over when either side has no attacks left; the side that
                            // still has attacks gets the reward, and the loser's message is built.
                            if (combat.attacker_attacks_left.Count == 0 || combat.victim_attacks_left.Count == 0)
                            {

                                combat.attacker.LooserMsg = "";
                                combat.victim.LooserMsg = "";
                                if (combat.attacker_attacks_left.Count == 0)
                                {
                                    combat.victim.UpdateWinReward(combat.attacker);
                                    combat.attacker.BuildLooserMsg(combat.victim);
                                }
                                else if (combat.victim_attacks_left.Count == 0)
                                {
                                    combat.attacker.UpdateWinReward(combat.victim);
                                    combat.victim.BuildLooserMsg(combat.attacker);
                                }

                                combat.ChangeState(Combat.State.FightFinished);
                                match.ShowAttackScreenStartTime = match.Game.RealTime;

                                combat.victim.PlaySound("WindowOpens");
                                combat.attacker.PlaySound("WindowOpens");

                                // wait for button click
                            }
                            else
                            {
                                // Blank last attacks and a new input start time begin the next
                                // round.
                                combat.last_attacker_attack = new Attack();
                                combat.last_victim_attack = new Attack();
                                combat.last_player_input_start = match.t;
                                combat.ChangeState(Combat.State.PlayerInput);
                                combat.ClearDrawAttacks();
                            }
                        }
                    }
                    break;
                case Combat.State.FightFinished:
                    {
                        bool click_ok;
                        AtBaseGamePad gp_att = combat.attacker.GetGamepad();
                        AtBaseGamePad gp_vict = combat.victim.GetGamepad();

                        // With any gamepad involved, the result waits for ButtonOk; with none, it
                        // is applied in the same frame.
                        if (gp_att != null || gp_vict != null)
                        {
                            click_ok = game.ButtonClicked("ButtonOk");
                        }
                        else
                        {
                            click_ok = true;
                        }

                        if (click_ok)
                        {
                            if (combat.attacker_attacks_left.Count == 0)
                            {
                                combat.attacker.AttackLost(combat.victim);
                                match.OnKill(combat.victim, combat.attacker);
                                combat.attacker.PlaySound("FightLost");
                                combat.victim.PlaySound("FightWon");
                            }
                            else if (combat.victim_attacks_left.Count == 0)
                            {
                                combat.victim.AttackLost(combat.attacker);
                                match.OnKill(combat.attacker, combat.victim);
                                combat.attacker.PlaySound("FightWon");
                                combat.victim.PlaySound("FightLost");
                            }
                            // WinReward is applied to both sides and then reset, so a loser's
                            // negative reward reduces their money here.
                            combat.attacker.Money += combat.attacker.WinReward;
                            combat.attacker.WinReward = 0;
                            combat.victim.Money += combat.victim.WinReward;
                            combat.victim.WinReward = 0;
                            combat.attacker.AttackFinished();
                            // Control returns to normal play after AttackFinished on the attacker.
                            match.ChangeState(Match.State.PlayerControl);
                        }
                    }
                    break;
                case Combat.State.WaitForButton:
                    break;
                default:
                    {
                    }
                    break;
            }
		}

		/// <summary>
		/// Subtracts 0.5 on both axes from the tile or the interpolated position.
		/// </summary>
		public Vector2 GetPosition()
		{
			if ( ! Moving)
				return new Vector2(ShipX - .5f, ShipY - 0.5f);
			else
                return new Vector2(MovementX - 0.5f, MovementY - 0.5f);
		}

		/// <summary>
		/// Example: Speed 4 with the ship at (3,3), the tile (5,5) is 4 steps away, so it is in
		/// range.
		/// </summary>
		public bool InRange(int x, int y)
		{
			return (DistanceTo(x, y) <= GetSpeed());
		}
		
		/// <summary>
		/// Manhattan distance to the ship's tile position; the interpolated movement position is
		/// not used.
		/// </summary>
		public int DistanceTo(int x, int y)
		{
			return (Math.Abs(x - ShipX) + Math.Abs(y - ShipY));
		}

        public int Distance(Player other)
        {
            return (Math.Abs(other.ShipX - ShipX) + Math.Abs(other.ShipY - ShipY));
        }

		/// <summary>
		/// Rounds the interpolated position to the nearest tile while moving: 2.6 becomes 3 and 2.4
		/// becomes 2.
		/// </summary>
		public void GetTilePosition(out int x, out int y)
        {
            if ( ! Moving)
            {
                x = ShipX;
                y = ShipY;
            }
            else
            {
                x = (int)(MovementX + .5f);
                y = (int)(MovementY + .5f);
            }
		}

        /// <summary>
        /// Pairs an attack's average win chance with its list index so the lists in FindBestAttack
        /// can be filtered and sampled.
        /// </summary>
        struct ProbabilityIndex
        {
            public float p;
            public int index;
            public ProbabilityIndex(float p, int index)
            {
                this.p = p;
                this.index = index;
            }
        };

        /// <summary>
        /// Movement sound that StartMove plays; overrides must return a cue, because StartMove
        /// calls Play on it without a null check.
        /// </summary>
        public virtual Cue GetMovementCue()
        {
            return match.Game.GetSoundCue("ShipMovement");
        }
    }
}
