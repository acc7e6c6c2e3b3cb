/*
 * Holds the state of one match: tile flags, players keyed by id, the turn queue, quests, spawn
 * counters and tutorial flags. Update drives it each frame. On the host it checks the win
 * condition; it then removes dead players and has the host start a new turn by command once the
 * turn queue is empty. Next it either shows queued player messages or lets the head of
 * PlayersInTurn act according to state, and finally it exchanges command packets. Game changes
 * travel as Net.Command objects: SignalCommand queues one for local execution and for sending,
 * FlushLocalCommands runs the local queue, and received commands are executed or handed to the
 * addressed player. MapInit must run before anything that reads TileAttributes, Map or Game, and
 * WriteTo and ReadFrom share one field order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;



namespace At
{
	public class Match
	{
		public Random Rnd = new Random();
		public AtGame Game;
		/// <summary>
		/// Turn queue: the player at index 0 is the one acting. PlayerDone pops it, and TurnStarted
		/// rebuilds the queue sorted by ascending id.
		/// </summary>
		public List<Player> PlayersInTurn = new List<Player>();
		/// <summary>
		/// All players keyed by the id that AllocPlayerId handed out. Dead ones are removed at the
		/// start of Update.
		/// </summary>
		public Dictionary<uint,Player> Players = new Dictionary<uint,Player>();
		public Combat combat;
		/// <summary>
		/// Commands signalled through SignalCommand that still have to be sent to the other peers;
		/// Update writes them into the outgoing packet and clears the list.
		/// </summary>
		public List<Net.Command> match_commands = new List<Net.Command>();
		/// <summary>
		/// Commands waiting for local execution; FlushLocalCommands swaps this list out and runs
		/// it.
		/// </summary>
		public List<Net.Command> local_match_commands = new List<Net.Command>();
		public int[] ArtefactPurchases = new int[]{0, 0, 0};
		/// <summary>
		/// These counters and limits are compared against Turn in TurnStarted and GenerateNewQuests
		/// to space out spawns; PlayerInit recomputes the limits from the map.
		/// </summary>
		public int TurnLastPickupSpawned = 0;
		public int PickupMaxCount = 10;
		public int TurnLastMonsterSpawned = 0;
		public int MonsterMaxCount = 15;
		public int TurnLastQuestSpawned = 0;
		public int QuestMaxCount = 20;
		
		public WinningCondition WinCondition;

		public const int TILE_SIZE = 128;
		
		/// <summary>
		/// Indexed [x, y] and sized MapWidth by MapHeight. MapInit fills it from island masks and
		/// ports, and ReadFrom restores it from a save.
		/// </summary>
		public TileAttribute[,] TileAttributes;
		public int MapWidth;
		public int MapHeight;
		public int MapBorder;
		public int WinSetMap;
		public int WinSetDiff;
		public enum State : byte
		{
			PlayerControl,
			PlayerShipMovement,
			PlayerInPort,
			PlayerAttack
		};
		/// <summary>
		/// Selects which method of the current player Update calls while no message is queued.
		/// </summary>
		public State state;


		
		public int Turn;
		public double TurnTime; // dt since turn started
		public int TrialTurns; // -1 disables trial mode
		/// <summary>
		/// Holds the next id to hand out, because AllocPlayerId post-increments it.
		/// </summary>
		public uint LastUsedPlayerId;
		/// <summary>
		/// Set by TurnFinished, MapInit and ReadFrom; Update calls IslandsUpdate while it is set.
		/// </summary>
		public bool IslandsDirty;

		// run-time machines state, should not be saved to file
		public double dt; // frame time in seconds (used to compute physics & co)
		public double t; // total time in seconds (used to animate world objects)
		public bool GameOver;
		public double GameOverStartTime;
		public bool GameMenuActive; // show modal game menu
		/// <summary>
		/// uint.MaxValue means no winner, the same value WinCondition.GetWinnerId is compared
		/// against in Update.
		/// </summary>
		public uint WinnerId;
		public double ShowInfoStartTime;
		public double ShowAttackScreenStartTime;
		public double ShowInPortStartTime;
		public bool QuestionTutorialMessages;
		public bool TutorialMessagesActive;
		public bool TutorialMessageShownPort;
		public bool TutorialMessageShownUpgrade;
		public bool TutorialMessageShownQuest;
		public bool TutorialMessageShownFight;
		public bool TutorialMessageShownMoney;
		public bool TutorialMessageShownCargo;
		public bool TutorialMessageShownSpeed;
		public bool TutorialMessageShownWhirpool;
		public bool TutorialMessageShownArtefact;
		public bool TutorialMessageShownAllArtefacts;
		public bool TutorialMessageShownWin;
		/// <summary>
		/// Queue of modal messages; only index 0 is displayed and answered, so new messages wait
		/// behind it.
		/// </summary>
		public List<PlayerMessage> PlayerMessages =
			new List<PlayerMessage>();
		/// <summary>
		/// Real time at which the message now at the head of the queue was first shown.
		/// </summary>
		public double PlayerMessageStartTime;
		public int MinPrice;
		public int MaxPrice;
		public int MaxCount;
		public Map Map;
		/// <summary>
		/// Set by PlayerInit only when exactly one non-computer human player exists, otherwise
		/// null.
		/// </summary>
		public HumanPlayer single_human_player;
		public bool AllArtefactsFound;
		public MapPathPoint FinalMonsterPosition;
		// used when determining level of new quest-monster
		public int TotalQuests = -1;

		/// <summary>
		/// Tile filter used by FindFreePosition; gets the tile coordinates and that tile's flags.
		/// </summary>
		public delegate bool TileEval(int tx, int ty, TileAttributeFlags flags);
		public delegate bool PlayerSelect(Player p);

		// allocate next active player number
		public uint AllocPlayerId() {
			// Post-increment returns the old value, so with LastUsedPlayerId at 0 this call
			// returns 0 and leaves the field at 1; unchecked lets the counter wrap past
			// uint.MaxValue instead of throwing.
			uint next = unchecked(LastUsedPlayerId++);
			// An id still present in Players cannot be handed out twice, so this throws
			// InvalidOperationException.
			if (Players.ContainsKey(next)) {
				throw new System.InvalidOperationException("Wow!");
			}
			return next;
		}
		/// <summary>
		/// Returns null for unknown ids instead of throwing, unlike the dictionary indexer.
		/// </summary>
		public Player GetPlayerById(uint id) {
			if (Players.ContainsKey(id)) {
				return Players[id];
			}
			return null;
		}
		/// <summary>
		/// Picks a tile passing tile_eval that lies far from the selected players. It samples up to
		/// num_probes distinct candidate tiles at random and keeps the one whose nearest selected
		/// player is farthest away. It throws when no tile passes the filter.
		/// </summary>
		public int FindFreePosition(out int x, out int y, Random rnd, int num_probes, TileEval tile_eval, PlayerSelect select_player) {
			List<Player> sel_players = new List<Player>();
			foreach (Player p in new ValidPlayers(Players)) {
				if (select_player(p))
					sel_players.Add(p);
			}
			// Scans Map.Width by Map.Height, which matches TileAttributes' size once MapInit has
			// set MapWidth and MapHeight from the map.
			List<MapPathPoint> free_tiles = new List<MapPathPoint>();
			for (int ty = 0; ty < Map.Height; ++ty)
				for (int tx = 0; tx < Map.Width; ++tx)
					if (tile_eval(tx, ty, TileAttributes[tx,ty].Flags))
						free_tiles.Add(new MapPathPoint(tx, ty));
			if (free_tiles.Count == 0) {
				throw new InvalidProgramException("Unable to find free tile");
			}
			// Capping the probe count at the candidate count lets the loop remove a tile on every
			// probe without running out.
			num_probes = System.Math.Min(num_probes, free_tiles.Count);
			MapPathPoint best_tile = null;
			int best_tile_dist = 0;
			for (int xi = 0; xi < num_probes; ++xi) {
				int tix = Rnd.Next(free_tiles.Count);
				MapPathPoint mp = free_tiles[tix];
				// Removing the probed tile means each probe tests a different tile.
				free_tiles.RemoveAt(tix);

				// With no selected players this stays int.MaxValue, so the first probe wins.
				int min_player_dist = int.MaxValue;
				foreach (Player p in sel_players) {
					min_player_dist = System.Math.Min(min_player_dist, p.DistanceTo(mp.x, mp.y));
				}

				// Strictly greater, so on equal distances the earlier probe is kept; a tile whose
				// nearest player is at distance 0 can never be chosen.
				if (min_player_dist > best_tile_dist) {
					best_tile_dist = min_player_dist;
					best_tile = mp;
				}
			}
			if (best_tile != null) {
				x = best_tile.x;
				y = best_tile.y;
			} else {
				// Reached when no probe beat distance 0; the caller then gets tile (0, 0).
				x = y = 0;
			}
			return 0;
		}
		/// <summary>
		/// Tries up to 1000 random tiles and accepts the first one with no flags at all. It returns
		/// 0 on success, and -1 with (0, 0) after the tries run out; a null rnd falls back to the
		/// match's Rnd.
		/// </summary>
		public int FindFreePosition(out int x, out int y, Random rnd) {
			rnd = rnd ?? Rnd;
			for (int tries = 0; tries < 1000; ++tries) {
				x = rnd.Next(MapWidth);
				y = rnd.Next(MapHeight);
				if (TileAttributes[x, y].Flags == TileAttributeFlags.Nothing) {
					return 0;
				}
			}
			x = y = 0;
			return -1;
		}
		/// <summary>
		/// Finds the port nearest the target player's ship by squared straight-line distance, so no
		/// square root is needed for the comparison. The first port wins a tie. Returns null for an
		/// unknown player or an empty port list.
		/// </summary>
		public Port GetPortNear(uint target_id) {
			Player target_player = GetPlayerById(target_id);
			if (target_player == null)
				return null;

			Port best_port = null;
			int best_distance = int.MaxValue;

			foreach (Port p in Map.Ports) {
				int dx = p.X - target_player.ShipX;
				int dy = p.Y - target_player.ShipY;
				// For example, a port 3 tiles east and 4 north scores 9 + 16 = 25.
				int d = dx * dx + dy * dy;
				if (d < best_distance) {
					best_distance = d;
					best_port = p;
				}
			}

			return best_port;
		}
		public Port GetPortAt(int x, int y) {
			foreach (Port p in Map.Ports) {
				if (p.X == x && p.Y == y)
					return p;
			}
			return null;
		}
		/// <summary>
		/// Returns the first valid player whose ship is on the tile, skipping ignore_player so a
		/// player can look for others on its own tile.
		/// </summary>
		public Player GetPlayerAt(int x, int y, Player ignore_player) {
			foreach (Player p in new ValidPlayers(Players)) {
				if (p != ignore_player && p.ShipX == x && p.ShipY == y)
					return p;
			}
			return null;
		}

		/// <summary>
		/// Sets defaults for a match that has no map yet; MapInit and PlayerInit later replace the
		/// map size, the spawn limits and the turn state.
		/// </summary>
		public Match()
		{
			TrialTurns = -1;
			ArtefactPurchases[0] = ArtefactPurchases[1] = ArtefactPurchases[2] = 0;
			GameMenuActive = false;
			GameOver = false;
			WinnerId = uint.MaxValue;
			MapWidth = 8;
			MapHeight = 8;
			MapBorder = 1;
			TurnLastPickupSpawned = 0;
			TurnLastMonsterSpawned = 0;
			TurnLastQuestSpawned = 0;
			PickupMaxCount = 10;
			MonsterMaxCount = 15;
			QuestMaxCount = 20;
			PlayerMessages = new List<PlayerMessage>();
			WinCondition = new FinalMonsterWinningCondition(this);
			TotalQuests = -1;
			WinSetMap = -1;
			WinSetDiff = -1;
		}

		/// <summary>
		/// Null both when the queue is empty and when its head is not a HumanPlayer, because of the
		/// as-cast.
		/// </summary>
		public HumanPlayer GetCurrentHumanPlayer()
		{
			if (PlayersInTurn.Count > 0) {
				return PlayersInTurn[0] as HumanPlayer;
			}
			return null;
		}

		public Player GetCurrentPlayer()
		{
			if (PlayersInTurn.Count > 0) {
				return PlayersInTurn[0];
			}
			return null;
		}

		/// <summary>
		/// Returns how many commands ran in this pass. Update keeps calling it until nothing new
		/// appears.
		/// </summary>
		public int FlushLocalCommands() {
			int num = local_match_commands.Count;
			var commands = local_match_commands;
			// The list is replaced before execution, so commands signalled while these run land in
			// the fresh list and run on the next call instead of changing the list being
			// enumerated.
			local_match_commands = new List<Net.Command>();
			foreach (var c in commands) {
				c.Execute(this.Game, null);
			}
			return num;
		}

		/// <summary>
		/// Queues the command twice: it runs locally on the next flush and is also broadcast by
		/// Update. SignalLocalCommand below only runs it here.
		/// </summary>
		public void SignalCommand(Net.Command cmd)
		{
			Log.Out("   Match SignalCommand: {0}\n", cmd.id);
			match_commands.Add(cmd);
			local_match_commands.Add(cmd);
		}

		public void SignalLocalCommand(Net.Command cmd)
		{
			Log.Out("   Match SignalLocalCommand: {0}\n", cmd.id);
			local_match_commands.Add(cmd);
		}

		public bool IsTutorialActive()
		{
			// Needs both a non-computer human as the current player and the tutorial switch; hints
			// never show during a computer turn.
			return IsHumanPlayer(GetCurrentPlayer()) &&
				TutorialMessagesActive;
		}

		/// <summary>
		/// Turning the tutorial on clears every shown flag so each hint can appear again; turning
		/// it off leaves the flags as they are.
		/// </summary>
		public void ActivateTutorialMessages(bool a)
		{
			TutorialMessagesActive = a;
			if (TutorialMessagesActive) {
				TutorialMessageShownPort = false;
				TutorialMessageShownUpgrade = false;
				TutorialMessageShownQuest = false;
				TutorialMessageShownFight = false;
				TutorialMessageShownMoney = false;
				TutorialMessageShownCargo = false;
				TutorialMessageShownSpeed = false;
				TutorialMessageShownWhirpool = false;
				TutorialMessageShownArtefact = false;
				TutorialMessageShownAllArtefacts = false;
				TutorialMessageShownWin = false;
			}
		}

		/// <summary>
		/// One queued modal message. The handler h receives the index of the pressed button,
		/// button_count is how many buttons it offers, and big marks a large window.
		/// </summary>
		public class PlayerMessage {
			public HumanPlayer target_player;
			public string msg;
			public string icon;
			public PlayerControlMessageHandler h;
			public int button_count;
			public bool big;
		};

		public delegate void PlayerControlMessageHandler(int button);
		public PlayerMessage ShowPlayerMessage(string msg, PlayerControlMessageHandler h, Player target_player)
		{
			return ShowPlayerMessage(msg, h, target_player, false);
		}
		/// <summary>
		/// Queues a message or answers it on the player's behalf. For a non-human target without
		/// force_display, and in a network game for any player other than the local one, the
		/// handler is called at once with button 0 and nothing is queued. The returned object is
		/// the queued one, so callers set big or button_count on it afterwards.
		/// </summary>
		public PlayerMessage ShowPlayerMessage(string msg, PlayerControlMessageHandler h, Player target_player, bool force_display)
		{
			Log.Out("ShowPlayerMessage: player={0}, msg={1}\n", target_player.Id, msg);

			PlayerMessage pm = new PlayerMessage();
			pm.big = false;
			pm.msg = msg;
			pm.h = h;
			pm.button_count = 1;
			if (!force_display && !IsHumanPlayer(target_player)) {
				Log.Out("ShowPlayerMessage: silent because it's not human player\n");
				if (h != null) {
					h(0);
				}
				return pm;
			}

			HumanPlayer hcp = target_player as HumanPlayer;
			pm.target_player = hcp;
			pm.icon = target_player.Icon;

			if (Game.NetIsOk) {
				Log.Out("ShowPlayerMessage: mp check\n");
				Player local_hcp = Game.ns.LocalGamers[0].Tag as Player;
				if (local_hcp != target_player) {
					Log.Out("ShowPlayerMessage: silent because it's not local network player\n");
					if (h != null) {
						h(0);
					}
					return pm;
				}
			}

			// A visible message takes the game out of port handling and back to plain player
			// control.
			if (state == State.PlayerInPort) {
				ChangeState(State.PlayerControl);
			}

			// Only the first message of an empty queue starts the display timer and sound; later
			// ones wait behind it.
			if (PlayerMessages.Count == 0) {
				PlayerMessageStartTime = Game.RealTime;
				if (hcp != null)
					hcp.PlaySound("WindowOpens");
			}
			PlayerMessages.Add(pm);
			return pm;
		}
		/// <summary>
		/// Moves the newest message to index 1, right behind the one on screen, instead of to index
		/// 0. Index 0 is the message currently shown, and its handler may be the caller. With two
		/// or fewer messages the last one is already at index 1 or is the shown one.
		/// </summary>
		public void MakeLastPlayerMessageFirst() {
			if (PlayerMessages.Count > 2) {
				PlayerMessage last = PlayerMessages[PlayerMessages.Count - 1];
				PlayerMessages.RemoveAt(PlayerMessages.Count - 1);
				PlayerMessages.Insert(1, last);
			}
		}

		public void Update(double dt)
		{
			// Network work at the end of Update depends on this check.
			bool net_ok = Game.ns != null && !Game.ns.IsDisposed;

			// allow host to finish game at any time
			if (Game.IsHost && !GameOver) {
				PlayerControlMessageHandler mh = null; // match end handler for message box
				// The win check runs on the host only. The game-over command it issues reaches the
				// other peers through match_commands.
				WinCondition.Update();
				uint win_id = WinCondition.GetWinnerId();
				bool failed = WinCondition.Failed();
				if (win_id != uint.MaxValue || failed) {
					if (IsTutorialActive() && !TutorialMessageShownWin) {
						var cpl = GetCurrentPlayer() as HumanPlayer;
						TutorialMessageShownWin = true;
						string msg = Game.GetText("TutorialWin");
						// In the tutorial the game-over command is deferred: it is sent only when
						// the player dismisses the win message.
						if (mh == null) mh = delegate {
							SignalCommand(new CommandGameOver(win_id));
						};
						ShowPlayerMessage(msg, mh, cpl).big = true;
					} else if (!WinCondition.IsTutorial || PlayerMessages.Count == 0) { // the tutorial ends once its messages are closed
						SignalCommand(new CommandGameOver(win_id));
					}
				}
			}

			// when game is over or game menu is active: don't pass time
			if (GameOver || (GameMenuActive && !net_ok)) {
				dt = 0; // disable total time advance & component machines.
			}

			// With TrialTurns 5, turn 6 is the first to open the upsell screen. Leaving it and
			// buying both return to the main menu.
			if (TrialTurns >= 0 && Turn > TrialTurns) {
				Upsell upsell = Game.GetControlMode("Upsell") as Upsell;
				upsell.LeaveRestore = delegate {
					Game.SwitchToMainMenu();
				};
				upsell.BuyRestore = delegate {
					Game.SwitchToMainMenu();
				};
				Game.SwitchControlMode("Upsell");
			}

			// Time advances after the dt = 0 override above, so a finished match or an open local
			// menu freezes t and TurnTime.
			this.dt = dt;
			t += dt;
			TurnTime += dt;

			// update islands on demand
			if (IslandsDirty) {
				IslandsUpdate();
			}

			// game control mode
			GameControlMode gcm = Game.GetGameControlMode();

			// remove dead players
			List<Player> remove_players = new List<Player>();
			// Dead players are collected first because removing entries from a Dictionary while
			// enumerating it throws.
			foreach (KeyValuePair<uint,Player> pair in Players) {
				if (!pair.Value.Alive) {
					remove_players.Add(pair.Value);
				}
			}
			if (remove_players.Count > 0) {
				foreach (Player p in remove_players) {
					Players.Remove(p.Id);
					p.Destroyed();
				}
				// The turn queue is filtered by Died rather than Alive, so it is emptied of
				// players that report Died.
				PlayersInTurn.RemoveAll(delegate(Player p) {
					return p.Died;
				});
			}

				// is host and all players have finished their turn (or no player playing):
				// start a new turn
				if (Game.IsHost && PlayersInTurn.Count == 0) {
					// The next turn starts through a command, so every peer runs it; only players
					// that report IsPlaying take part.
					List<uint> playing_player_ids = new List<uint>();
					foreach (Player p in new ValidPlayers(Players)) {
						if (p.IsPlaying())
							playing_player_ids.Add(p.Id);
					}
					SignalCommand(new CommandNewTurn(Turn + 1, playing_player_ids));
				}

			// pause execution when menu is active
			if (!GameMenuActive) {
				// when a match ends, wait for a user to click the 'ok' button
				if (GameOver) {
					bool button_ok_clicked = false;
					button_ok_clicked = this.Game.ButtonClicked("ButtonOk");
					// Presses of OK in the first 4 seconds after the game ended are ignored.
					if (Game.RealTime - GameOverStartTime < 4) {
						button_ok_clicked = false;
					}
					if (button_ok_clicked) {
						MainMenu m = Game.GetControlMode("MainMenu") as MainMenu;
						// After a tutorial the main menu keeps whatever submenu it had; otherwise
						// it starts again at the root.
						if (!this.Game.match.WinCondition.IsTutorial)
							m.cur_menu = m.root_menu;
						Game.SwitchControlMode("MainMenu");
						Game.match.End();
					}
				} else { // normal, non-game-over operation
					// update quests
					UpdateQuests();
					// only first player plays in every round
					Player cur_player = GetCurrentPlayer();
					// Only the head of PlayersInTurn acts in this frame.
					if (cur_player != null) {
						// send initial messages to human player(s)
						if (cur_player is HumanPlayer) {
							HumanPlayer hcp = cur_player as HumanPlayer;
							// Start-of-game and start-of-turn messages go only to the human player
							// controlled on this machine, and the flags keep each from repeating.
							if (!hcp.GoalMsgDisplayed
							   && hcp.Id == gcm.GetLocalPlayer().Id) {
								hcp.GoalMsgDisplayed = true;
								if (QuestionTutorialMessages) {
									string msg = Game.GetText("TutorialQuestion");
									// Button 0 accepts the tutorial offer. The handler runs while
									// the question is still at index 0, so each
									// MakeLastPlayerMessageFirst call puts its message right
									// behind it. TutorialStart is placed second and lands in front
									// of TutorialStart2, so it shows first once the question
									// closes.
									PlayerControlMessageHandler mh = delegate(int b) {
										if (b == 0) {
											ActivateTutorialMessages(true);
											ShowPlayerMessage(Game.GetText("TutorialStart2"), null, hcp).big = true;
											MakeLastPlayerMessageFirst();
											ShowPlayerMessage(Game.GetText("TutorialStart"), null, hcp).big = true;
											MakeLastPlayerMessageFirst();
										}
									};
									// Two buttons let the player refuse the tutorial with button
									// 1.
									ShowPlayerMessage(msg, mh, hcp).button_count = 2;
								}

								ShowPlayerMessage(
									WinCondition.GetGameStartMessageText(),
									null, hcp);
							}

							if (!hcp.TurnStartMsgDisplayed
							    && hcp.Id == gcm.GetLocalPlayer().Id) {
								hcp.TurnStartMsgDisplayed = true;

								// In trial mode the message also shows the remaining turns,
								// TrialTurns - Turn, for example 5 - 3 = 2.
								if (TrialTurns < 0) {
									ShowPlayerMessage(
										string.Format(Game.GetText("TurnStarted"), hcp.Name, Turn),
										null, hcp);

								} else {
									ShowPlayerMessage(
										string.Format(Game.GetText("TurnStartedTrial"),
											hcp.Name, Turn, TrialTurns - Turn, TrialTurns),
										null, hcp);
								}
								GameControlMode gcm2 = Game.GetControlMode("GameControlMode") as GameControlMode;
								gcm2.FocusView();
							}

							// Each failed quest becomes one message naming its destination, and is
							// removed from the list so it is reported once.
							while (hcp.FailedQuests.Count > 0) {
								Quest q = hcp.FailedQuests[0];
								hcp.FailedQuests.RemoveAt(0);
								ShowPlayerMessage(
									string.Format(
										Game.GetText("QuestFailed"),
										q.GetDestination()),
									null, hcp);
							}
						}

						// player control messages (turn start, messages, etc):
						// is first player computer: execute computer actions
						// is first player human: wait for user input
						if (PlayerMessages.Count > 0) {
							// While any message is queued, the current player's state machine does
							// not run.
							PlayerMessage msg = PlayerMessages[0];
							int button = -1;

							HumanPlayer target_player = msg.target_player;
							if (this.Game.ButtonClicked("ButtonOk")) {
								button = 0;
							}
							// Checked after OK, so if both buttons are clicked in the same frame,
							// Cancel (1) wins.
							if (this.Game.ButtonClicked("ButtonCancel")) {
								button = 1;
							}
							if (button >= 0) {
								if (target_player != null) {
									switch (button) {
										case 0:
											target_player.PlaySound("Confirmation");
										break;
										case 1:
											target_player.PlaySound("Cancelation");
										break;
										case 2:
											target_player.PlaySound("Confirmation");
										break;
									}
								}

								// The handler runs before the message leaves the queue, so
								// messages it queues go behind the one on screen.
								if (msg.h != null)
									msg.h(button);
								PlayerMessages.RemoveAt(0);

								// The next message gets a fresh start time and sound as it becomes
								// visible.
								if (target_player != null && PlayerMessages.Count > 0) {
									PlayerMessageStartTime = Game.RealTime;
									target_player.PlaySound("WindowOpens");
								}
							}
						} else {
							// With no message pending, the current player handles the state:
							// computer players can act, and human players react to input.
							switch (state) {
								case State.PlayerControl:
									cur_player.Control();
									break;
								case State.PlayerShipMovement:
									cur_player.Move();
									break;
								case State.PlayerInPort:
									cur_player.InPort();
									break;
								case State.PlayerAttack:
									cur_player.InAttack();
									break;
								default:
									break;
							}
						}

					}
				}
			}

			if (net_ok) {
				Game.ns.Update();
			}
			
			// The inbound and outbound packet steps below need at least one local gamer.
			bool net_ok2 = Game.ns != null
			    && !Game.ns.IsDisposed
			    && Game.ns.LocalGamers.Count > 0;

			if (net_ok2) {
				LocalNetworkGamer lg = Game.ns.LocalGamers[0];
				Microsoft.Xna.Framework.Net.PacketReader packet_reader = new Microsoft.Xna.Framework.Net.PacketReader();

				while (lg.IsDataAvailable)
				{
					NetworkGamer sender;
					lg.ReceiveData(packet_reader, out sender);

					// Packets start with a type byte. For PlayerCommands it is followed by the
					// sender's id byte and then entries of a destination id and an encoded
					// command, up to the end of the packet.
					Net.PacketType pt = (Net.PacketType)packet_reader.ReadByte();

					switch (pt) {
					case Net.PacketType.PlayerCommands:
						byte from_player_id = packet_reader.ReadByte();

						// A peer also receives its own broadcast; those commands ran when they
						// were signalled here.
						if (lg.Id == from_player_id) {
							// player commands originated here
							// ignore all commands because match already saw thos commands

							while (packet_reader.Position < packet_reader.Length) {
								// Each entry is still decoded so the reader advances to the next
								// one.
								uint dest_id = packet_reader.ReadUInt32();
								Net.Command cmd = Net.DecodeCommand(packet_reader);
							}
						} else {
							// player commands originated from another player id,
							// execute all commands to match and signal player object
							while (packet_reader.Position < packet_reader.Length) {
								uint dest_id = packet_reader.ReadUInt32();
								Net.Command cmd = Net.DecodeCommand(packet_reader);

								// uint.MaxValue addresses the whole match, so the command runs at
								// once. Otherwise it goes to that player's local queue, and
								// entries for unknown or dead players are dropped.
								if (dest_id == uint.MaxValue) {
									cmd.Execute(this.Game, null);
								} else if (Game.match.Players.ContainsKey(dest_id)) {
									Player player = Game.match.Players[dest_id];
									if (player.Alive) {
										player.SignalLocalCommand(cmd);
									}
								}
							}
						}
						break;
					}
				}
			}

			// send commands
			LocalNetworkGamer local_gamer = net_ok2 ? Game.ns.LocalGamers[0] : null;
			// local_player is the Player attached to the first local gamer; it gets the packet
			// statistics below.
			Player local_player = net_ok2 ? local_gamer.Tag as Player : null;

			int new_local_cmds;
			// Executing commands can signal new ones, so the loop repeats until a pass runs none
			// at all, both in the match queue and in every player's queue.
			do {
				new_local_cmds = FlushLocalCommands();

				// Players are collected into a list first, so the loop does not run commands while
				// enumerating Players itself.
				List<Player> active_players = new List<Player>();
				foreach (Player p in new ValidPlayers(Players)) {
					active_players.Add(p);
				}

				foreach (Player p in active_players) {
					new_local_cmds += p.ExecuteLocalCommands();
				}
			} while (new_local_cmds > 0);

			// The outgoing packet mirrors the reading code: type byte, sender id, then destination
			// id, command data and a delimiter byte for each command.
			if (net_ok2) {
				Microsoft.Xna.Framework.Net.PacketWriter pw = new Microsoft.Xna.Framework.Net.PacketWriter();
				pw.Write((byte)Net.PacketType.PlayerCommands);
				// Written as the byte that the receiving side reads back as from_player_id.
				pw.Write(local_gamer.Id); // tell everybody who sent these commands

				foreach (Net.Command cmd in match_commands) {
					pw.Write(uint.MaxValue); // ignore destination id
					cmd.WriteTo(pw);
					pw.Write((byte)Net.Command.Id.Delimiter);
				}
				match_commands.Clear();

				// Player-addressed commands carry the player's id as destination, so receivers
				// hand them to that player object.
				foreach (Player player in new ValidPlayers(Players)) {
					foreach (Net.Command cmd in player.server_cmds) {
						pw.Write(player.Id); // send to specific player
						cmd.WriteTo(pw);
						pw.Write((byte)Net.Command.Id.Delimiter);
					}
					player.server_cmds.Clear();
				}

				int packet_len = pw.Length;
				if (packet_len > local_player.stat_packet_max) {
					local_player.stat_packet_max = packet_len;
				}
				// Running average that halves the old value: with avg 100 and a packet of 51
				// bytes, integer division gives 50 + 25 = 75.
				local_player.stat_packet_avg = (local_player.stat_packet_avg / 2) + (packet_len / 2);
				local_gamer.SendData(pw, SendDataOptions.ReliableInOrder);
			} else {
				// Without a session the player-addressed commands are discarded so they do not
				// pile up.
				foreach (Player player in new ValidPlayers(Players)) {
					player.server_cmds.Clear();
				}
			}
		}

		/// <summary>
		/// Entering port state also records the real time at which the port screen opened.
		/// </summary>
		public void ChangeState(State s)
		{
			state = s;
			if (s == State.PlayerInPort)
			{
				ShowInPortStartTime = Game.RealTime;
			}
		}

		/// <summary>
		/// Marks islands dirty so the next Update calls IslandsUpdate.
		/// </summary>
		public void TurnFinished()
		{
			foreach (Player p in new ValidPlayers(Players)) {
				p.TurnFinished();
			}
			IslandsDirty = true;
		}
		
		/// <summary>
		/// Starts a turn on every peer. Only the host spawns quests, pickups and monsters, and it
		/// does so through commands so the other peers copy them. The turn queue is then rebuilt
		/// from players reporting IsPlaying, sorted by ascending id, which fixes the turn order.
		/// </summary>
		public void TurnStarted()
		{
			if (Game.IsHost) {
				// generate new quests if possible
				GenerateNewQuests();

				// generate new pickups if necessary
				int pickup_count = 0;
				foreach (Pickup p in new ValidPickups(this)) {
					++pickup_count;
				}
				// A pickup spawns only below the cap and after the pause: with a pause of 3 and
				// the last spawn on turn 4, the next can come on turn 7.
				if (pickup_count < PickupMaxCount) {
					if (Turn - TurnLastPickupSpawned >= Global.Settings.PickupSpawnPause) {
						int x, y;
						Pickup.Type t;
						Pickup.Generate(this, out x, out y, out t);

						SignalCommand(new CommandSpawnPickup(x, y, t));
						// Flushing at once makes the spawned object exist before anything later in
						// this method counts or places objects.
						FlushLocalCommands();
						TurnLastPickupSpawned = Turn;
					}
				}
				// generate new monsters if necessary
				int monster_count = 0;
				foreach (Monster m in new ValidMonsters(this)) {
					++monster_count;
				}
				if (monster_count < MonsterMaxCount) {
					if (Turn - TurnLastMonsterSpawned >= Global.Settings.MonsterSpawnPause) {
						// The monster comes from the map and is tied to this match before it is
						// announced by command.
						Monster m = Map.AddMonster();
						m.match = this;
						SignalCommand(new CommandSpawnMonster(m));
						FlushLocalCommands();
						TurnLastMonsterSpawned = Turn;
					}
				}
			}

			// spawn some pickups at first turn to give player a bit more to start with
			if (Turn == 1 && Game.IsHost) {
				// Turn 1 gets an extra third of the pickup cap, for example 3 pickups when the cap
				// is 10.
				for (int i = 0; i < PickupMaxCount / 3; ++i) {
					int x, y;
					Pickup.Type t;
					Pickup.Generate(this, out x, out y, out t);
					SignalCommand(new CommandSpawnPickup(x, y, t));
					FlushLocalCommands();
				}
				// Resetting to 0 counts the spawn pause from the start of the match rather than
				// from the pickups spawned on turn 1.
				TurnLastPickupSpawned = 0;
			}

			PlayersInTurn.Clear();
			foreach (Player p in new ValidPlayers(Players)) {
				p.TurnStarted();
				if (p.IsPlaying()) {
					PlayersInTurn.Add(p);
				}
			}
			// PlayerIdCompare subtracts ids, so the lowest id moves first.
			PlayersInTurn.Sort(PlayerIdCompare);
			Log.Out(String.Format("PlayersInTurn {0}:\n", Turn));
			foreach (Player p in PlayersInTurn) {
				Log.Out(String.Format("{0} {1} {2}\n", p.Id, p.Name, p.ToString()));
			}
		}

		/// <summary>
		/// True when the richest human player's wealth exceeds hp's by at least the threshold. When
		/// hp is the richest the difference is 0.
		/// </summary>
		public bool IsLooserBonusActive(HumanPlayer hp) {
			HumanPlayer rich_player = GetMaxWealthPlayer();
			if (rich_player == null)
				return false;
			return rich_player.Wealth - hp.Wealth >= Global.Settings.LooserBonusThreshold;
		}

		public List<HumanPlayer> GetWealthSortedHumanPlayers() {
			List<HumanPlayer> r = new List<HumanPlayer>();
			foreach (HumanPlayer p in new ValidHumanPlayers(this)) {
				r.Add(p);
			}
			// Comparing p2 against p1 sorts by descending wealth, richest first.
			r.Sort(delegate (HumanPlayer p1, HumanPlayer p2) {
				return p2.Wealth - p1.Wealth;
			});
			return r;
		}

		public HumanPlayer GetMaxWealthPlayer() {
			// Starting at 0 means only players with positive wealth can be chosen. If nobody has
			// any, the result is null, and on a tie the first player met wins.
			int max_money = 0;
			HumanPlayer max_player = null;
			foreach (HumanPlayer c in new ValidHumanPlayers(this)) {
				int money = c.Wealth;
				if (money > max_money) {
					max_player = c;
					max_money = money;
				}
			}
			return max_player;
		}

		/// <summary>
		/// Returns the id difference as an int, which the sort in TurnStarted uses for ascending
		/// order.
		/// </summary>
		public static int PlayerIdCompare(Player a, Player b)
		{
			return (int)(a.Id - b.Id);
		}

		/// <summary>
		/// Chooses the attack-level range for a new monster around the median attack level of the
		/// human players. If too large a share of existing monsters sits above that median, the
		/// weak biases are applied, otherwise the strong ones.
		/// </summary>
		public void GetAttackLevelsForNewMonster(out int a_min, out int a_max)
		{
			int avg_level = ComputeMedianAttackLevel();
			int monsters = 0;
			int strong_monsters = 0;
			foreach (Monster m in new ValidMonsters(this)) {
				++monsters;
				if (m.DisplayLevel > avg_level) {
					++strong_monsters;
				}
			}
			// With no monsters this divides 0 by 0; the next line forces the share to 0 whenever
			// no monster is stronger.
			float strong_monsters_coef = (float)strong_monsters / (float)monsters;
			if (strong_monsters == 0) strong_monsters_coef = 0;
			Log.Out(string.Format("GetAttackLevelsForNewMonster: {0} strong monsters\n",
				Math.Ceiling(strong_monsters_coef * 100.0f)));
			int a_min_new;
			int a_max_new;
			if (strong_monsters_coef > Global.Settings.StrongMonstersCoef) {
				a_min_new = avg_level + Global.Settings.WeakMonstersLevelBiasMin;
				a_max_new = avg_level + Global.Settings.WeakMonstersLevelBiasMax;
			} else {
				a_min_new = avg_level + Global.Settings.StrongMonstersLevelBiasMin;
				a_max_new = avg_level + Global.Settings.StrongMonstersLevelBiasMax;
			}
			// The range is clamped to 1..6, and the minimum is never left above the maximum. For
			// example, median 5 with biases +1..+3 gives 6..8, which becomes 6..6.
			a_min_new = Math.Max(1, a_min_new);
			a_max_new = Math.Min(6, a_max_new);
			a_min_new = Math.Min(a_min_new, a_max_new);
			a_min = a_min_new;
			a_max = a_max_new;
		}

		/// <summary>
		/// Removes the acting player from the queue, so the next one becomes current with fresh
		/// TurnTime and plain control state. An empty queue lets the host start the next turn in
		/// Update.
		/// </summary>
		public void PlayerDone()
		{
			if (PlayersInTurn.Count > 0)
			{
				PlayersInTurn.RemoveAt(0);
				TurnTime = 0;
				state = State.PlayerControl;
			}
		}

		/// <summary>
		/// Ties the match to a game and a map and builds the tile flags. It must run before
		/// pathfinding or position searches, which index TileAttributes.
		/// </summary>
		public void MapInit(AtGame g, Map m)
		{
			m.match = this;
			this.t = 0;
			MinPrice = Global.Settings.GoodsMinPrice;
			MaxPrice = Global.Settings.GoodsMaxPrice;
			MaxCount = Global.Settings.GoodsMaxCount;
			Game = g;
			Turn = 1;
			TurnTime = 0;
			state = State.PlayerControl;			
			Map = m;
			MapWidth = Map.Width;
			MapHeight = Map.Height;
			// A new array starts with every tile at its default flags; the loops below only add
			// flags.
			TileAttributes = new TileAttribute[MapWidth,MapHeight];
			for (int i = 0; i < Map.Islands.Count; ++i)
			{
				Island island = Map.Islands[i];
				
				for (int y = 0; y < island.Mask.Height; ++y)
				{
					for (int x = 0; x < island.Mask.Width; ++x)
					{
						if (island.Mask.IsUsed(x, y))
						{
							// Island masks are local to the island, so cell (x, y) lands on map
							// tile (island.X + x, island.Y + y).
							TileAttributes[island.X + x, island.Y + y].Flags |= TileAttributeFlags.Obstacle;
						}
					}
				}
			}
			for (int i = 0; i < Map.Ports.Count; ++i)
			{
				Port port = Map.Ports[i];
				
				// Flags are OR-ed, so a port on an island tile carries both Obstacle and Port.
				TileAttributes[port.X, port.Y].Flags |= TileAttributeFlags.Port;
			}
			IslandsDirty = true;
		}

		/// <summary>
		/// The id must be assigned before the player is stored and initialised, since Players is
		/// keyed by it.
		/// </summary>
		public void AddPlayer(Player p)
		{
			p.Id = AllocPlayerId();
			Players[p.Id] = p;
			p.Init(this);
			p.SetVisible(0);
		}

		/// <summary>
		/// Counts the non-computer human players, derives the spawn limits from the map and, on the
		/// host, starts turn 1 by command.
		/// </summary>
		public void PlayerInit(bool net_host)
		{
			int num_human_players = 0;
			foreach (Player p in new ValidPlayers(Players)) {
				if (p is HumanPlayer) {
					HumanPlayer hp = p as HumanPlayer;
					if (hp is ComputerPlayer)
						continue;

					// The first human sets single_human_player and the second clears it, so it
					// survives only when there is exactly one.
					if (num_human_players == 0) {
						single_human_player = hp;
					} else {
						single_human_player = null;
					}
					++num_human_players;
				}
			}

			int map_size = Map.Width * Map.Height;
			// A map value of 0 or more overrides the density rule. Otherwise the limit is the area
			// divided by the density, for example 32 * 32 = 1024 tiles over a density of 64 gives
			// 16.
			PickupMaxCount = Map.PickupMaxCount >= 0 ? Map.PickupMaxCount : map_size / Global.Settings.PickupDensity;
			MonsterMaxCount = Map.MonsterMaxCount >= 0 ? Map.MonsterMaxCount : map_size / Global.Settings.MonsterDensity;
			QuestMaxCount = Map.QuestMaxCount >= 0 ? Map.QuestMaxCount : map_size / Global.Settings.QuestDensity;

			// The map's money override applies only when exactly one human plays.
			if (single_human_player != null && Map.OverridePlayerMoney >= 0) {
				single_human_player.Money = Map.OverridePlayerMoney;
			}

			Map.ComputeStaticMapData(this);

			if (net_host) {
				List<UInt32> playing_player_ids = new List<uint>();
				foreach (Player p in new ValidPlayers(Players)) {
					if (p.IsPlaying())
						playing_player_ids.Add(p.Id);
				}

				SignalCommand(new CommandNewTurn(1, playing_player_ids));
			}
			// Flushing runs the turn-1 command now, and on every caller it also runs anything
			// already queued.
			FlushLocalCommands();
		}

		/// <summary>
		/// Interpolates a price linearly from pmax at n &lt;= 1 down to pmin at n &gt;= nmax. With
		/// pmax 100, pmin 20, nmax 5 and n 3: v = 2 / 4 = 0.5 and floor(0.5 * -80) + 100 = 60.
		/// </summary>
		static int ComputePrice(int n, int pmax, int pmin, int nmax)
		{
			if (n <= 1) {
				return pmax;
			}
			if (n >= nmax) {
				return pmin;
			}
			float v = (float)(n - 1) / (float)(nmax - 1);
			return (int)Math.Floor(v * (pmin - pmax)) + pmax;
		}

		/// <summary>
		/// Its only effect is to clear the dirty flag set by turn ends, map setup and loading.
		/// </summary>
		public void IslandsUpdate()
		{
			IslandsDirty = false;
		}

		/// <summary>
		/// Breadth-first search over the four neighbours that keeps, for each reached tile, the
		/// shortest path found. It returns the path to dest, or null if dest is out of reach within
		/// maxlen steps. o_path_bitmap exposes every path found, for example for showing reachable
		/// tiles; it stays null when src equals dest.
		/// </summary>
		public MapPath ComputePath(MapPathPoint src, MapPathPoint dest, int maxlen, TileAttributeFlags avoid_flags, TileAttributeFlags path_stop_flags, out MapPath[,] o_path_bitmap)
		{
			o_path_bitmap = null;
			if (MapPathPoint.Equals(src, dest)) {
				return new MapPath(src);
			}

			Match m = this;
			// Each cell holds the best known path to that tile, or null while unreached.
			MapPath[,] bmp = new MapPath[m.MapWidth,m.MapHeight];
			o_path_bitmap = bmp;
			List<MapPathPoint> queue_todo = new List<MapPathPoint>();
			queue_todo.Add(src);
			bmp[src.x, src.y] = new MapPath(src);
			// The queue is worked first-in first-out. A tile is queued again whenever a strictly
			// shorter path to it turns up.
			while (queue_todo.Count > 0) {
				MapPathPoint cur = queue_todo[0];
				queue_todo.RemoveAt(0);
				MapPath bp = bmp[cur.x,cur.y];
				int delta_x = dest.x - cur.x;
				int delta_y = dest.y - cur.y;
				int best_dir;

				// best_dir encodes the dominant direction towards dest: 0 west, 1 east, 2 north, 3
				// south.
				if (Math.Abs(delta_x) > Math.Abs(delta_y)) {
					if (delta_x < 0) {
						best_dir = 0;
					} else {
						best_dir = 1;
					}
				} else {
					if (delta_y < 0) {
						best_dir = 2;
					} else {
						best_dir = 3;
					}
				}

				// best_dir picks a row of four entries here, and each entry indexes points, so the
				// row fixes the order in which neighbours are tried. That order decides which of
				// several equally short paths is kept, because a tile is overwritten only by a
				// strictly shorter one.
				int[] checks =
				{
				    1,3,2,0,
					0,2,3,1,
					3,0,1,2,
					2,1,0,3
				};

				// A neighbour is a candidate only if it lies on the map and carries none of
				// avoid_flags; otherwise its entry is null.
				MapPathPoint[] points = new MapPathPoint[]
				{
					cur.x > 0							&& (m.TileAttributes[cur.x-1,cur.y].Flags & avoid_flags) == TileAttributeFlags.Nothing			? new MapPathPoint(cur.x-1,cur.y) : null, // WEST
					cur.x < m.MapWidth - 1				&& (m.TileAttributes[cur.x+1,cur.y].Flags & avoid_flags) == TileAttributeFlags.Nothing			? new MapPathPoint(cur.x+1,cur.y) : null, // EAST
					cur.y > 0							&& (m.TileAttributes[cur.x,cur.y-1].Flags & avoid_flags) == TileAttributeFlags.Nothing			? new MapPathPoint(cur.x,cur.y-1) : null, // NORTH
					cur.y < m.MapHeight - 1				&& (m.TileAttributes[cur.x,cur.y+1].Flags & avoid_flags) == TileAttributeFlags.Nothing			? new MapPathPoint(cur.x,cur.y+1) : null, // SOUTH
				};
				for (int i = 0; i < 4; ++i) {
					MapPathPoint mp = points[checks[i + best_dir * 4]];
					if (mp != null) {
						MapPath known_path = bmp[mp.x, mp.y];
						// 100000 is larger than any path length that can be reached, so an
						// unreached tile always accepts the first path.
						int known_len = (known_path == null) ? 100000 : known_path.GetLength();
						int new_len = bp.GetLength() + 1;
						if (new_len < known_len && new_len <= maxlen) {
							bmp[mp.x, mp.y] = bp.CloneAndAddPoint(mp);
							// Tiles with path_stop_flags still get a path, so a route can end on
							// them, but the search does not continue through them; dest itself is
							// not expanded either.
							if (!MapPathPoint.Equals(mp, dest) && (m.TileAttributes[mp.x,mp.y].Flags & path_stop_flags) == TileAttributeFlags.Nothing) {
								queue_todo.Add(mp);
							}
						}
					}
				}
			}

			if (dest.x == int.MaxValue && dest.y == int.MaxValue) {
				return null;
			}

			return bmp[dest.x, dest.y];
		}

		public delegate bool FindPlayerPredicate(Player p);

		/// <summary>
		/// Appends to the caller's list without clearing it. The distance test is strict: with r =
		/// 2, a ship at offset (1, 1) gives 2 &lt; 4 and is included, while (2, 0) gives 4 and is
		/// not.
		/// </summary>
		public void FindPlayersInRange(int start_x, int start_y, int r, List<Player> out_players, FindPlayerPredicate fpp)
		{
			int r2 = r * r;
			foreach (Player p in new ValidPlayers(Players)) {
				int dx = p.ShipX - start_x;
				int dy = p.ShipY - start_y;
				if (dx * dx + dy * dy < r2 && fpp(p)) {
					out_players.Add(p);
				}
			}
		}

		/// <summary>
		/// Checks against the tile array's own size, so it stays in step with TileAttributes after
		/// MapInit or ReadFrom.
		/// </summary>
		public bool IsValidTilePos(int x, int y)
		{
			return x >= 0 && x < TileAttributes.GetLength(0) && y >= 0 && y < TileAttributes.GetLength(1);
		}

		/// <summary>
		/// Returns the centre if it is on the map and free of avoid_flags. Otherwise it searches
		/// square rings of radius 1..max_r. It returns false and the centre coordinates when no
		/// tile qualifies.
		/// </summary>
		public bool FindFreeTileInRadius(int cx, int cy, int max_r, TileAttributeFlags avoid_flags, out int res_x, out int res_y)
		{
			int w = TileAttributes.GetLength(0);
			int h = TileAttributes.GetLength(1);

			int[] pos_x = new int[4];
			int[] pos_y = new int[4];

			if (cx >= 0 && cx < w && cy >= 0 && cy < h && (TileAttributes[cx, cy].Flags & avoid_flags) == TileAttributeFlags.Nothing) {
				res_x = cx;
				res_y = cy;
				return true;
			}

			// The seed depends only on the centre, so the same centre always yields the same
			// search order and the same result.
			Random my_rnd = new Random(cx + cy * 137);

			for (int r = 1; r <= max_r; ++r) {
				// Each step gives one point on each side of the ring, so 2r steps cover all 8r
				// ring tiles. For r = 1, step 0 gives the four corners and step 1 the four edge
				// tiles next to the centre.
				for (int side = 0; side < r * 2; ++side) {
					pos_x[0] = cx - r;				pos_y[0] = cy - r + side;
					pos_x[1] = cx + r - side;		pos_y[1] = cy - r;
					pos_x[2] = cx - r + side;		pos_y[2] = cy + r;
					pos_x[3] = cx + r;				pos_y[3] = cy + r - side;
					// Five random swaps shuffle the four side points, so no side of the ring is
					// always preferred.
					for (int z = 0; z < 5; ++z) {
						int x1 = my_rnd.Next(4);
						int x2 = my_rnd.Next(4);
						if (x1 == x2) { // avoid no-op swap
							x2 = my_rnd.Next(4);
						}
						int t;
						t = pos_x[x1]; pos_x[x1] = pos_x[x2]; pos_x[x2] = t;
						t = pos_y[x1]; pos_y[x1] = pos_y[x2]; pos_y[x2] = t;
					}
					for (int i = 0; i < 4; ++i) {
						int tx = pos_x[i];
						int ty = pos_y[i];
						if (tx >= 0 && tx < w && ty >= 0 && ty < h && (TileAttributes[tx, ty].Flags & avoid_flags) == TileAttributeFlags.Nothing) {
							res_x = tx;
							res_y = ty;
							return true;
						}
					}
				}
			}

			res_x = cx;
			res_y = cy;
			return false;
		}

		/// <summary>
		/// Saves the match; ReadFrom reads the same values in the same order, so any change here
		/// needs the matching change there.
		/// </summary>
		public void WriteTo(BinaryWriter p)
		{
			p.Write(MapBorder);
			p.Write(Turn);
			p.Write(TurnTime);
			p.Write(LastUsedPlayerId);
			p.Write((byte)state);

			p.Write(MinPrice);
			p.Write(MaxPrice);
			p.Write(MaxCount);

			p.Write(MapWidth);
			p.Write(MapHeight);
			// not detected by map, most add this info manually
			for (int j = 0; j < MapHeight; ++j) {
				// Tiles are written row by row, x varying fastest, one byte of flags per tile.
				for (int i = 0; i < MapWidth; ++i) {
					p.Write((byte)TileAttributes[i,j].Flags);
				}
			}

			Map.WriteTo(p);

			p.Write(Players.Count);
			foreach (Player player in new ValidPlayers(Players)) {
				// The full type name lets ReadFrom recreate the right Player subclass by
				// reflection.
				string type_name = player.GetType().FullName;
				p.Write(type_name);
				player.WriteTo(p);
			}

			// the turn, the ports' and the players' quests, spawns and limits, artefacts and tutorial hints
			p.Write(PlayersInTurn.Count);
			foreach (Player player in PlayersInTurn) {
				p.Write(player.Id);
			}
			foreach (Port port in Map.Ports) {
				p.Write(port.Quests.Count);
				foreach (Quest q in port.Quests) {
					p.Write(q.GetType().FullName);
					q.WriteTo(p);
				}
			}
			// A player's quests are stored as a port index and a quest index rather than as
			// copies. After loading, the player and the port then share the same Quest objects.
			foreach (HumanPlayer hp in new ValidHumanPlayers(this)) {
				p.Write(hp.Quests.Count);
				foreach (Quest q in hp.Quests) {
					// First throws if a held quest is no longer listed at any port.
					Port port = Map.Ports.First(qp => qp.Quests.Contains(q));
					p.Write(Map.Ports.IndexOf(port));
					p.Write(port.Quests.IndexOf(q));
				}
			}
			p.Write(TurnLastPickupSpawned);
			p.Write(PickupMaxCount);
			p.Write(TurnLastMonsterSpawned);
			p.Write(MonsterMaxCount);
			p.Write(TurnLastQuestSpawned);
			p.Write(QuestMaxCount);
			foreach (int purchases in ArtefactPurchases) {
				p.Write(purchases);
			}
			p.Write(AllArtefactsFound);
			p.Write(FinalMonsterPosition != null);
			if (FinalMonsterPosition != null) {
				FinalMonsterPosition.WriteTo(p);
			}
			p.Write(TutorialMessagesActive);
			p.Write(TutorialMessageShownPort);
			p.Write(TutorialMessageShownUpgrade);
			p.Write(TutorialMessageShownQuest);
			p.Write(TutorialMessageShownFight);
			p.Write(TutorialMessageShownMoney);
			p.Write(TutorialMessageShownCargo);
			p.Write(TutorialMessageShownSpeed);
			p.Write(TutorialMessageShownWhirpool);
			p.Write(TutorialMessageShownArtefact);
			p.Write(TutorialMessageShownAllArtefacts);
			p.Write(TutorialMessageShownWin);
		}

		/// <summary>
		/// Loads a match in the order WriteTo saved it. Players and quests are recreated through
		/// their saved type names, which needs parameterless constructors. Frame timing and
		/// game-over state are not part of the data.
		/// </summary>
		public void ReadFrom(BinaryReader p)
		{
			MapBorder = p.ReadInt32();
			Turn = p.ReadInt32();
			TurnTime = p.ReadDouble();
			LastUsedPlayerId = p.ReadUInt32();
			state = (State)p.ReadByte();

			MinPrice = p.ReadInt32();
			MaxPrice = p.ReadInt32();
			MaxCount = p.ReadInt32();

			MapWidth = p.ReadInt32();
			MapHeight = p.ReadInt32();
			// The array is sized by the stored dimensions before Map is read.
			TileAttributes = new TileAttribute[MapWidth,MapHeight];
			for (int j = 0; j < MapHeight; ++j) {
				for (int i = 0; i < MapWidth; ++i) {
					TileAttribute ta = new TileAttribute();
					ta.Flags = (TileAttributeFlags)p.ReadByte();
					TileAttributes[i,j] = ta;
				}
			}
			
			Map = new Map();
			Map.ReadFrom(p);
			// From here on the dimensions come from the loaded map.
			MapWidth = Map.Width;
			MapHeight = Map.Height;

			Players = new Dictionary<uint, Player>();
			int player_count = p.ReadInt32();
			for (int i = 0; i < player_count; ++i) {
				string type_name = p.ReadString();
				System.Type player_type = System.Type.GetType(type_name);
				Player player = System.Activator.CreateInstance(player_type) as Player;
				player.ReadFrom(p);
				Players[player.Id] = player;
			}

			// Ids are resolved through Players, so players must be loaded first.
			int in_turn = p.ReadInt32();
			for (int i = 0; i < in_turn; ++i) {
				PlayersInTurn.Add(Players[p.ReadUInt32()]);
			}
			foreach (Port port in Map.Ports) {
				int quest_count = p.ReadInt32();
				for (int i = 0; i < quest_count; ++i) {
					Quest q = System.Activator.CreateInstance(System.Type.GetType(p.ReadString())) as Quest;
					q.ReadFrom(p);
					port.Quests.Add(q);
				}
			}
			// Port quests are already loaded at this point, so the stored indexes can be resolved.
			// The human players must be enumerated in the same order as when saving.
			foreach (HumanPlayer hp in new ValidHumanPlayers(this)) {
				int quest_count = p.ReadInt32();
				for (int i = 0; i < quest_count; ++i) {
					hp.Quests.Add(Map.Ports[p.ReadInt32()].Quests[p.ReadInt32()]);
				}
			}
			TurnLastPickupSpawned = p.ReadInt32();
			PickupMaxCount = p.ReadInt32();
			TurnLastMonsterSpawned = p.ReadInt32();
			MonsterMaxCount = p.ReadInt32();
			TurnLastQuestSpawned = p.ReadInt32();
			QuestMaxCount = p.ReadInt32();
			for (int i = 0; i < ArtefactPurchases.Length; ++i) {
				ArtefactPurchases[i] = p.ReadInt32();
			}
			AllArtefactsFound = p.ReadBoolean();
			if (p.ReadBoolean()) {
				FinalMonsterPosition = new MapPathPoint();
				FinalMonsterPosition.ReadFrom(p);
			}
			TutorialMessagesActive = p.ReadBoolean();
			TutorialMessageShownPort = p.ReadBoolean();
			TutorialMessageShownUpgrade = p.ReadBoolean();
			TutorialMessageShownQuest = p.ReadBoolean();
			TutorialMessageShownFight = p.ReadBoolean();
			TutorialMessageShownMoney = p.ReadBoolean();
			TutorialMessageShownCargo = p.ReadBoolean();
			TutorialMessageShownSpeed = p.ReadBoolean();
			TutorialMessageShownWhirpool = p.ReadBoolean();
			TutorialMessageShownArtefact = p.ReadBoolean();
			TutorialMessageShownAllArtefacts = p.ReadBoolean();
			TutorialMessageShownWin = p.ReadBoolean();

			// Forces IslandsUpdate on the next Update and gives the first frame no elapsed time.
			IslandsDirty = true;
			dt = 0.0f;
		}

		/// <summary>
		/// Upper median of the attack levels of all non-computer human players: levels 1, 2, 3, 4
		/// give index 2, which is 3. Without any attacks it returns 3.
		/// </summary>
		public int ComputeMedianAttackLevel()
		{
			List<int> attack_levels = new List<int>();
			foreach (HumanPlayer hp in new ValidHumanPlayers(this)) {
				// Also excludes computer players from the median.
				if (IsHumanPlayer(hp)) {
					foreach (Attack a in hp.Attacks) {
						attack_levels.Add(a.level);
					}
				}
			}
			if (attack_levels.Count == 0) {
				return 3;
			}
			attack_levels.Sort(delegate (int a, int b) {
				return a - b;
			});
			return attack_levels[attack_levels.Count / 2];
		}

		/// <summary>
		/// On the host, after the spawn pause and below the quest cap, gives at most one port
		/// without quests a new quest. The quest is either a fight or an exploration, with equal
		/// odds.
		/// </summary>
		public void GenerateNewQuests()
		{
			if (Game.IsHost) {
				// The spawn turn is recorded before the cap check, so a full quest board still
				// resets the pause.
				if (Turn - TurnLastQuestSpawned >= Global.Settings.QuestSpawnPause) {
					TurnLastQuestSpawned = Turn;
				} else {
					return;
				}
				int total_quests = Map.Ports.Sum(port => port.Quests.Count);
				if (total_quests >= QuestMaxCount) {
					return;
				}

				int attack_level = ComputeMedianAttackLevel();
				int newquest_monster_level_min = Global.Settings.QuestMonstersLevelBiasMin;
				int newquest_monster_level_max = Global.Settings.QuestMonstersLevelBiasMax;
				List<Port> ports_left = new List<Port>(Map.Ports);
				// Moving a randomly chosen port to the end once per port shuffles the list; the
				// loop below then also draws ports at random.
				for (int i = 0; i < Map.Ports.Count; ++i) { // weight ports into random order
					int item_i = Rnd.Next(ports_left.Count);
					Port item = ports_left[item_i];
					ports_left.RemoveAt(item_i);
					ports_left.Add(item);
				}
				while (ports_left.Count > 0) {
					int i = Rnd.Next(ports_left.Count);
					Port port = ports_left[i];
					ports_left.RemoveAt(i);
					if (port.Quests.Count < 1) {
						if (Rnd.NextDouble() < 0.5) {
							// Next excludes its upper bound, hence the + 1. With a median of 3 and
							// biases -1 and +1 it calls Next(2, 5), giving levels 2 to 4.
							SignalCommand(new CommandFightQuest(this, port, Rnd.Next(attack_level + newquest_monster_level_min, attack_level + newquest_monster_level_max + 1)));
						} else {
							SignalCommand(new CommandExploreQuest(this, port));
						}
						FlushLocalCommands();
						// One new quest per call; the remaining ports wait for later turns.
						return;
					}
				}
			}
		}

		/// <summary>
		/// Updates every port quest, then drops finished ones from the ports and from the human
		/// players' lists. TotalQuests counts quests before the removal, so it includes those that
		/// finished in this pass.
		/// </summary>
		public void UpdateQuests()
		{
			TotalQuests = 0;
			foreach (Port port in Map.Ports) {
				foreach (Quest q in port.Quests) {
					q.Update();
					++TotalQuests;
				}
				port.Quests.RemoveAll(delegate(Quest q) {
					return q.CurState == Quest.State.Finished;
				});
			}
			foreach (HumanPlayer player in new ValidHumanPlayers(this)) {
				player.Quests.RemoveAll(delegate(Quest q) {
					return q.CurState == Quest.State.Finished;
				});
			}
		}

		/// <summary>
		/// Passes a kill to the win condition and to every quest at every port.
		/// </summary>
		public void OnKill(Player winner, Player looser)
		{
			WinCondition.PlayerKill(winner, looser);
			Map.Ports.ForEach(delegate(Port p) {
				p.Quests.ForEach(delegate(Quest q) {
					q.OnKill(winner, looser);
				});
			});
		}

		/// <summary>
		/// Reads the price straight from the port's precomputed table, indexed by good.
		/// </summary>
		public int ComputePrice(int good, Port port) {
			return port.StaticGoodsPrices[good];
		}

		/// <summary>
		/// Excludes ComputerPlayer instances even when they are also of type HumanPlayer.
		/// </summary>
		public static bool IsHumanPlayer(Player p) {
			return p is HumanPlayer && !(p is ComputerPlayer);
		}

		/// <summary>
		/// Stops every sound in the Sounds category, letting each stop as authored.
		/// </summary>
		public void End()
		{
			// stop all turn-based sounds:
			Game.audio_engine.GetCategory("Sounds").Stop(Microsoft.Xna.Framework.Audio.AudioStopOptions.AsAuthored);
		}
	}
}
