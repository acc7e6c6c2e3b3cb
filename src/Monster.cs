/*
 * Drives an AI-controlled Player on the host. Each Control call first tries to attack a reachable
 * human ship within the mode's attack radius. Failing that, Guard moves to a random free tile near
 * its guard point, Wander moves to the free tile furthest along its heading, and any other mode
 * ends the turn. MovedInThisTurn, reset in TurnStarted, blocks a second command, and
 * DontAttackTurns suspends attacks.
 */
using System;
using System.Collections.Generic;


namespace At
{

	public class Monster : Player
	{
		public enum AiType
		{
			None,
			Wander,
			Guard,
		};

		public int WaitTurns;
		/// <summary>
		/// Attack cooldown in turns; attacks are only tried while it is 0.
		/// </summary>
		public int DontAttackTurns;
		public AiType CurAiType;

		public int WanderAttackRadius;
		public int WanderDirection;
		public int WanderTurnsCount;
		public int WanderCurTurns;

		public int GuardX;
		public int GuardY;
		public int GuardRadius;
		public int GuardAttackRadius;

        /// <summary>
        /// Set once this turn's command has been signalled; Guard and Wander then signal nothing
        /// more until TurnStarted clears it.
        /// </summary>
        private bool MovedInThisTurn;
		/// <summary>
		/// Paths indexed [x, y], refilled by each ComputePathBitmap; null entries are skipped by
		/// SearchPathBitmap.
		/// </summary>
		private MapPath[,] PathBitmap;

      


		/// <summary>
		/// Changes one attack level at a time by one until DisplayLevel matches, so the loop ends
		/// only when DisplayLevel follows those changes. Raising picks any attack. Lowering picks
		/// only attacks above level 1 and returns early when none remain.
		/// </summary>
		public void SetDisplayLevel(int level)
		{
            if (level == DisplayLevel)
                return;
            
            Random rng = new Random();
            int diff = level < DisplayLevel ? -1 : 1;
            List<int> weak_indices = new List<int>();
            int attack_index;
            do
            {
                if (diff < 0)
                {
                    weak_indices.Clear();
                    for (int i = 0; i < Attacks.Count; ++i)
                    {
                        if (Attacks[i].level > 1)
                            weak_indices.Add(i);
                    }
                    if (weak_indices.Count == 0)
                        return;
                    attack_index = weak_indices[rng.Next(weak_indices.Count)];
                }
                else
                {
                    attack_index = rng.Next(Attacks.Count);
                }
                Attacks[attack_index].level += diff;
            }
            while (level != DisplayLevel);
		  }

		/// <summary>
		/// Field order must match ReadFrom, and CurAiType goes as one byte. WaitTurns and
		/// DontAttackTurns are not written.
		/// </summary>
		public override void WriteTo(System.IO.BinaryWriter w)
		{
			base.WriteTo(w);

			w.Write((byte)CurAiType);
			w.Write(WanderAttackRadius);
			w.Write(WanderDirection);
			w.Write(WanderTurnsCount);
			w.Write(WanderCurTurns);
			w.Write(GuardX);
			w.Write(GuardY);
			w.Write(GuardRadius);
			w.Write(GuardAttackRadius);
		}

		public override void ReadFrom(System.IO.BinaryReader r)
		{
			base.ReadFrom(r);

			CurAiType = (AiType)r.ReadByte();
			WanderAttackRadius = r.ReadInt32();
			WanderDirection = r.ReadInt32();
			WanderTurnsCount = r.ReadInt32();
			WanderCurTurns = r.ReadInt32();
			GuardX = r.ReadInt32();
			GuardY = r.ReadInt32();
			GuardRadius = r.ReadInt32();
			GuardAttackRadius = r.ReadInt32();
		}

		public void Set(int x, int y, string name,
			string icon, string map_icon, string big_icon)
		{
			ShipX = x; ShipY = y; Name = name;
			this.Icon = icon;
			this.MapIcon = map_icon;
			this.BigIcon = big_icon;
		}

		public Monster()
			: base()
		{
			Speed = 3;
			Cargo = 0;
			Money = 0;
			Goods[0] = Goods[1] = Goods[2] = 0;

			WaitTurns = 0;
			DontAttackTurns = 0;
		}

		/// <summary>
		/// WanderCurTurns starts at its limit, so the first Wander move pushes it past
		/// WanderTurnsCount and picks a random heading at once.
		/// </summary>
		public void SetAI_Wander(int attack_radius, int wander_turns)
		{
			CurAiType = AiType.Wander;
			WanderAttackRadius = attack_radius;
			WanderDirection = 0;
			WanderTurnsCount = wander_turns;
			WanderCurTurns = wander_turns;
		}

		public void SetAI_Guard(int x, int y, int radius, int attack_radius)
		{
			CurAiType = AiType.Guard;
			GuardX = x;
			GuardY = y;
			GuardRadius = radius;
			GuardAttackRadius = attack_radius;
		}

		public override void TurnStarted()
		{
			this.MovedInThisTurn = false;
			base.TurnStarted();
		}

		public override void TurnFinished()
		{
			if (DontAttackTurns > 0)
				DontAttackTurns--;

			base.TurnFinished();
		}

        public delegate void PathSearch(int x, int y, MapPath p);

        /// <summary>
        /// Visits every non-null path row by row and passes its tile and path to ps; it does
        /// nothing before the first ComputePathBitmap.
        /// </summary>
        public void SearchPathBitmap(PathSearch ps)
        {
            if (PathBitmap != null)
            {
                for (int y = 0; y < match.Map.Height; y++)
                {
                    for (int x = 0; x < match.Map.Width; x++)
                    {
                        var mp = PathBitmap[x, y];
                        if (mp != null)
                        {
                            ps(x, y, mp);
                        }
                    }
                }
            }
        }
		/// <summary>
		/// Fills PathBitmap with paths from the ship's tile, passing Speed + 1 as the length
		/// argument and the unset point as target.
		/// </summary>
		public void ComputePathBitmap()
		{
			match.ComputePath(
				new MapPathPoint(this.ShipX, this.ShipY),
				new MapPathPoint(),
				Speed + 1,
				TileAttributeFlags.Obstacle | TileAttributeFlags.Port | TileAttributeFlags.Pickup,
				TileAttributeFlags.Player,
				out PathBitmap);
		}

        /// <summary>
        /// Collects human players on reachable tiles flagged Player but not Obstacle that lie
        /// within distance r. It picks one with match.Rnd and signals a move along the path to that
        /// ship. It returns false when none qualify, and throws if no path reaches the chosen
        /// ship's tile.
        /// </summary>
        public bool AttackEnemyInRange(int r)
		{
            List<HumanPlayer> victims = new List<HumanPlayer>();
			ComputePathBitmap();
            SearchPathBitmap((x, y, mp) =>
                {
                    if (((match.TileAttributes[x, y].Flags & TileAttributeFlags.Obstacle) == 0) && 
                        ((match.TileAttributes[x, y].Flags & TileAttributeFlags.Player) != 0))
                    {
                        Player p = match.GetPlayerAt(x, y, this);
                        if (p != null)
                        {
                            HumanPlayer hum = p as HumanPlayer;
                            if (hum != null)
                            {
                                if (match.Map.Distance(x, y, this.ShipX, this.ShipY) <= r)
                                {
                                    victims.Add(hum);
                                }
                            }
                        }

                    }
                }
            );
			if (victims.Count > 0)
			{
                var victim = victims[match.Rnd.Next(victims.Count)];
                var vmp = PathBitmap[victim.ShipX, victim.ShipY];
                if (vmp == null)
                    throw new InvalidProgramException("path should be valid");
				SignalCommand(new CommandStartMove(vmp, false));
				return true;
			}
			return false;
		}

		public override void Control()
		{
            // Only the host runs monster AI; other peers return without a command.
            if (!match.Game.IsHost) 
                return;
			if (this.CurAiType == AiType.Guard)
			{
				if (!MovedInThisTurn)
				{
					if (DontAttackTurns == 0)
					{
						if (AttackEnemyInRange(GuardAttackRadius))
						{
							MovedInThisTurn = true;
						}
					}
				}
				// Free tiles have no attribute flags at all and lie within GuardRadius of the
				// guard point, not of the monster; when there are none, the turn ends.
				if (!MovedInThisTurn)
				{
					ComputePathBitmap();
					//
					// The points that are not occupied
					//
					List<MapPath> free_tiles = new List<MapPath>();
                    SearchPathBitmap((x, y, mp) =>
                    {
                        var ta = match.TileAttributes[x, y];
                        if ((ta.Flags == TileAttributeFlags.Nothing) &&
                            (match.Map.Distance(x, y, GuardX, GuardY) <= GuardRadius))
                        {
                            free_tiles.Add(mp);
                        }
                    }
                    );
					if (free_tiles.Count > 0)
					{
                        var t = free_tiles[match.Rnd.Next(free_tiles.Count)];
						SignalCommand(new CommandStartMove(t, true));
						MovedInThisTurn = true;
					}
                    else
                    {
                        SignalCommand(new CommandPlayerDone());
                        MovedInThisTurn = true;
                    }
				}
			}
			else if (this.CurAiType == AiType.Wander)
			{
				if (DontAttackTurns == 0 && !MovedInThisTurn)
				{
					if (AttackEnemyInRange(WanderAttackRadius))
					{
						MovedInThisTurn = true;
					}
				}

				if (!MovedInThisTurn)
				{
					// The heading is re-rolled every WanderTurnsCount + 1 calls: with a count of
					// 2, the counter goes from 0 to 1 and 2, and the third call re-rolls.
					if (++WanderCurTurns > WanderTurnsCount)
					{
						WanderCurTurns = 0;
						WanderDirection = match.Rnd.Next(360);
					}

					ComputePathBitmap();
					MapPath best_dir_path = null;
					// The score is the tile's offset projected on the unit heading, so tiles
					// further along it win: at heading 0, a tile two to the right scores 2 and
					// beats one up-right at 1. Only a score above -1 can be picked.
					float best_dir_dot = -1.0f;
					const double wander_dir_coef = Math.PI * 2.0 / 360.0;
					float dir_x = (float)Math.Cos(WanderDirection * wander_dir_coef);
					float dir_y = (float)Math.Sin(WanderDirection * wander_dir_coef);
                    SearchPathBitmap((x, y, mp) =>
                        {
                            TileAttribute t = match.TileAttributes[x, y];
                            if (t.Flags == TileAttributeFlags.Nothing)
                            {
                                float v_x = (float)(x - this.ShipX);
                                float v_y = (float)(y - this.ShipY);
                                float d = v_x * v_x + v_y * v_y;

                                if (d > 0)
                                {
                                    float cur_dot = v_x * dir_x + v_y * dir_y;
                                    if (cur_dot > best_dir_dot)
                                    {
                                        best_dir_dot = cur_dot;
                                        best_dir_path = mp;
                                    }
                                }
                            }
                        });
                    if (best_dir_path != null)
                    {
                        SignalCommand(new CommandStartMove(best_dir_path, true));
                        MovedInThisTurn = true;
                    }
                    else
                    {
                        SignalCommand(new CommandPlayerDone());
                        MovedInThisTurn = true;
                        // Forces a new heading on the next turn, since the counter then exceeds
                        // WanderTurnsCount.
                        WanderCurTurns = WanderTurnsCount;
                    }
				}
			}
			else
			{
				this.SignalCommand(new Player.CommandPlayerDone());
				MovedInThisTurn = true;
			}
		}

		/// <summary>
		/// Reports the monster as done to the match once the base handling finishes; AttackFinished
		/// does the same.
		/// </summary>
		public override void MoveFinished()
		{
			base.MoveFinished();
            match.PlayerDone();
		}

		public override void AttackFinished()
		{
			base.AttackFinished();
            match.PlayerDone();
		}

		public override void InPort()
		{
            throw new InvalidProgramException("Monster entered port");
		}

		public override void InAttack()
		{
			base.InAttack();
		}

		/// <summary>
		/// On the host this starts a three-turn attack cooldown, which TurnFinished counts down,
		/// then runs the base choice; -1 is returned either way. Other peers return -1 without
		/// touching the cooldown.
		/// </summary>
		public override int ChooseAttack(bool attacker,
			Combat combat)
		{
            if (!match.Game.IsHost)
                return -1;
			this.DontAttackTurns = 3;
			base.ChooseAttack(attacker, combat);
			return -1;
		}

		public override void Init(Match m)
		{
			base.Init(m);
		}
	}
}
