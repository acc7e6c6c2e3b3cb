/*
 * The human player's ship, on top of Player: its trading, upgrade and per-turn state. Each frame,
 * Control and InPort turn button clicks and the mouse position into commands through
 * SignalCommand, while the Cmd methods compute paths and act only on the host. Buy, Sell, Upgrade
 * and fight losses change money, goods and upgrades, then recompute Wealth through
 * UpdateShipLevel. WriteTo and ReadFrom save and restore the same fields in the same order.
 * PortTradeMenuRow holds one good's line of the trade menu, built by BuildPortTradeMenu.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;

namespace At
{
	public class PortTradeMenuRow
	{
		public int paid_price; // average price paid for the goods on the ship
		public int buy;        // the port's price
		public int state;      // goods on the ship
		/// <summary>
		/// True when the money covers the port's price and a cargo slot is free, the same checks
		/// that Buy makes.
		/// </summary>
		public bool can_buy;
	}

	public class HumanPlayer : Player
	{
		public int Wealth;
		/// <summary>
		/// Total paid, per good, for the units on board; divided by the unit count, it gives the
		/// average shown in the trade menu.
		/// </summary>
		public int[] GoodsPriceSum = new int[3];
		/// <summary>
		/// Bit a is set once artefact a has been bought.
		/// </summary>
		public uint ArtefactMask;
		public bool AllArtefactsFound;
		public List<Port> VisitedPorts = new List<Port>();
		public List<Quest> FailedQuests = new List<Quest>();
		/// <summary>
		/// Tiles sailed this turn; MovesLeft subtracts it from the speed.
		/// </summary>
		public int TileMovesInThisTurn;
		public bool AttackedThisTurn;
		public bool AttackedFinalMonsterInThisTurn;
		public MapPath CurrentPath;
		/// <summary>
		/// Null means stale: Control and the turn and move handlers set it to null, and
		/// UpdateTargets rebuilds it.
		/// </summary>
		public List<MapPathPoint> PossibleTargetTiles;
		public bool GoalMsgDisplayed;
		public bool TurnStartMsgDisplayed;
		public bool ShowInfo;
		public int ShowInfoTab;
		public int PortMenuTab;
		public int PortMenuRow;
		public Dictionary<int, PortTradeMenuRow> PortTradeMenu = new Dictionary<int, PortTradeMenuRow>();
		public bool PortTradeMenuDirty;
		public int UpgradeMenuIndex;
		public int QuestMenuIndex;
		public int QuestsIndex;

		/// <summary>
		/// Passed as the stop flags of every path search here.
		/// </summary>
		const TileAttributeFlags MoveStopFlags = TileAttributeFlags.Player | TileAttributeFlags.Port | TileAttributeFlags.Pickup;

		public HumanPlayer()
		{
		}

		public void Set(int x, int y, string name, string icon, string map_icon)
		{
			// The cursor starts on the ship.
			ShipX = CursorX = x;
			ShipY = CursorY = y;
			Name = name;
			Icon = icon;
			MapIcon = map_icon;
			BigIcon = map_icon + "_big";
		}

		public int MovesLeft
		{
			// E.g. speed 5 after 3 tiles sailed leaves 2.
			get { return GetSpeed() - TileMovesInThisTurn; }
		}

		public int FreeCargo
		{
			// Cargo capacity minus the units of all three goods.
			get { return Cargo - Goods[0] - Goods[1] - Goods[2]; }
		}

		#region Turn and movement

		public override void TurnStarted()
		{
			// Per-turn flags are reset, and the path and targets are dropped so the next Control
			// recomputes them.
			TileMovesInThisTurn = 0;
			AttackedThisTurn = false;
			AttackedFinalMonsterInThisTurn = false;
			TurnStartMsgDisplayed = false;
			CurrentPath = null;
			PossibleTargetTiles = null;
			UpdateShipLevel();
			base.TurnStarted();
		}

		// The tiles the ship can reach with the moves left, and the path to the cursor among them.
		public void UpdateTargets()
		{
			MapPath[,] bmp;
			PossibleTargetTiles = new List<MapPathPoint>();
			match.ComputePath(new MapPathPoint(ShipX, ShipY), new MapPathPoint(), MovesLeft + 1, TileAttributeFlags.Obstacle, MoveStopFlags, out bmp);
			if (bmp != null)
			{
				for (int y = 0; y < match.MapHeight; y++)
					for (int x = 0; x < match.MapWidth; x++)
						if (bmp[x, y] != null && (x != ShipX || y != ShipY))
							PossibleTargetTiles.Add(new MapPathPoint(x, y));
			}
			CurrentPath = match.ComputePath(new MapPathPoint(ShipX, ShipY), new MapPathPoint(CursorX, CursorY), MovesLeft + 1, TileAttributeFlags.Obstacle, MoveStopFlags, out bmp);
			SetCursor();
		}

		public void SetCursor()
		{
			// No cursor is shown without a path of at least two points or on a tile outside the
			// map. Otherwise, a port is checked before a pickup and a pickup before a player.
			CurrentCursor = null;
			if (CurrentPath == null || CurrentPath.GetLength() < 2 || !match.IsValidTilePos(CursorX, CursorY))
				return;
			TileAttributeFlags f = match.TileAttributes[CursorX, CursorY].Flags;
			if ((f & TileAttributeFlags.Port) != 0)
				CurrentCursor = "cursor_trade_h";
			else if ((f & TileAttributeFlags.Pickup) != 0)
				CurrentCursor = "cursor_take_h";
			else if ((f & TileAttributeFlags.Player) != 0)
				CurrentCursor = "cursor_attack_h";
			else
				CurrentCursor = "cursor_move_h";
		}

		public void CmdCursorMove(int x, int y)
		{
			CursorX = x;
			CursorY = y;
			UpdateTargets();
		}

		// Sails to the cursor when it can be reached this turn.
		public void CmdMove()
		{
			// The path is recomputed first so it matches the current cursor; only the host signals
			// the move.
			UpdateTargets();
			if (match.Game.IsHost && CurrentPath != null && CurrentPath.GetLength() > 1)
				SignalCommand(new CommandStartMove(CurrentPath, false));
		}

		// Sails towards the cursor as far as the moves left allow.
		public void CmdMoveTowards()
		{
			MapPath[,] bmp;
			// Searches with the whole map's tile count as limit, then trims the path to MovesLeft
			// + 1 points, e.g. the ship's tile and two steps when 2 moves are left.
			MapPath path = match.ComputePath(new MapPathPoint(ShipX, ShipY), new MapPathPoint(CursorX, CursorY), match.MapWidth * match.MapHeight, TileAttributeFlags.Obstacle, MoveStopFlags, out bmp);
			if (path == null)
				return;
			path.Trim(MovesLeft + 1);
			if (match.Game.IsHost && path.GetLength() > 1)
				SignalCommand(new CommandStartMove(path, false));
		}

		public void CmdTurnFinished()
		{
			ShowInfo = false;
			if (match.Game.IsHost)
				SignalCommand(new CommandPlayerDone());
		}

		public override void StartMove(MapPath move_path, bool fast_move)
		{
			int x = ShipX, y = ShipY;
			// A path of n points uses n - 1 moves.
			TileMovesInThisTurn += move_path.GetLength() - 1;
			base.StartMove(move_path, fast_move);
			// If another player still stands on the tile just left, its Player flag is set again
			// there.
			if (match.GetPlayerAt(x, y, this) != null)
				match.TileAttributes[x, y].Flags |= TileAttributeFlags.Player;
		}

		public override void MoveFinished()
		{
			PossibleTargetTiles = null;
			UpdateShipLevel();
		}

		public override void NewTileVisible(int tx, int ty, int x, int y, int r)
		{
			// Records when the tile became visible and its offset from (x, y).
			VisibleBitmapMovement[tx, ty] = new VisibleTileMovement((float)match.t, tx - x, ty - y);
		}

		public override AtBaseGamePad GetGamepad()
		{
			// The shared gamepad belongs only to a human player who is local to this machine.
			return Match.IsHumanPlayer(this) && match.Game.IsLocalPlayer(this) ? match.Game.gamepad : null;
		}

		public override void Control()
		{
			UpdateShipLevel();
			if (!IsCurrentLocalHumanPlayer())
				return;
			AtGame game = match.Game;
			// Targets are rebuilt when stale, before any click can be matched against them.
			if (PossibleTargetTiles == null)
				UpdateTargets();
			// While the info screens are open, they take all input.
			if (ShowInfo)
			{
				ControlInfo();
				return;
			}
			if (game.ButtonClicked("QuestButton"))
			{
				ShowInfo = true;
				ShowInfoTab = 0;
				match.ShowInfoStartTime = game.RealTime;
				PlaySound("WindowOpens");
				return;
			}
			if (game.ButtonClicked("EndTurnButton"))
			{
				PlaySound("Confirmation");
				SignalCommand(new CommandHumanTurnFinished());
				return;
			}
			int mx, my, sx, sy, sw, sh;
			GameControlMode gcm = game.GetGameControlMode();
			gcm.GetGameViewport(out sx, out sy, out sw, out sh);
			// A mouse off the screen or left of the game viewport is ignored.
			if (!game.MousePos(out mx, out my) || mx < sx)
				return;
			// The tile is found from the mouse position relative to the viewport, plus the view
			// scroll, divided by the tile size, minus the map border.
			int tx = (int)((mx - sx + gcm.view_x) / Match.TILE_SIZE) - match.MapBorder;
			int ty = (int)((my - sy + gcm.view_y) / Match.TILE_SIZE) - match.MapBorder;
			if (!match.IsValidTilePos(tx, ty))
				return;
			// A cursor command is sent only when the tile under the mouse changes.
			if (tx != CursorX || ty != CursorY)
				SignalCommand(new CommandHumanCursorMove(tx, ty));
			// A click on a tile reachable this turn sails there; any other tile except the ship's
			// own sails towards it.
			if (game.MouseClickedL() && (tx != ShipX || ty != ShipY))
			{
				if (PossibleTargetTiles.Any(p => p.x == tx && p.y == ty))
					SignalCommand(new CommandHumanMove());
				else
					SignalCommand(new CommandHumanMoveTowards());
			}
		}

		// The info screens: quests, player info and goal.
		void ControlInfo()
		{
			AtGame game = match.Game;
			// The index of each tab name is its ShowInfoTab value.
			string[] tabs = { "QuestsLabel", "InfoLabel", "GoalLabel" };
			for (int i = 0; i < tabs.Length; i++)
			{
				if (game.ButtonClicked(tabs[i]))
				{
					ShowInfoTab = i;
					PlaySound("Confirmation");
				}
			}
			for (int i = 0; i < Quests.Count; i++)
			{
				if (game.ButtonClicked(string.Format("Item{0}", i)))
					QuestsIndex = i;
			}
			if (game.ButtonClicked("ButtonOk"))
			{
				ShowInfo = false;
				PlaySound("Confirmation");
			}
		}

		#endregion

		#region Port

		public override void PlayerEnteredPort()
		{
			// Each port is recorded once, on its first visit.
			if (!VisitedPorts.Contains(CurrentPort))
				VisitedPorts.Add(CurrentPort);
			PortMenuTab = 0;
			PortMenuRow = 0;
			QuestMenuIndex = 0;
			// Marks the trade menu for rebuilding, which InPort does on its next call.
			PortTradeMenuDirty = true;
			ShowTutorial(ref match.TutorialMessageShownPort, "TutorialPort");
		}

		// A tutorial message, shown once; the port stays open behind it.
		void ShowTutorial(ref bool shown, string text_id)
		{
			// The shown flag lives in the match and is passed by ref, so each message appears at
			// most once per match, and only to a human player.
			if (!match.TutorialMessagesActive || shown || !Match.IsHumanPlayer(this))
				return;
			shown = true;
			bool in_port = match.state == Match.State.PlayerInPort;
			match.ShowPlayerMessage(match.Game.GetText(text_id), delegate(int b)
			{
				// If the message was opened in a port, the match goes back to the port state.
				if (in_port)
					match.ChangeState(Match.State.PlayerInPort);
			}, this).big = true;
		}

		public void BuildPortTradeMenu()
		{
			PortTradeMenuDirty = false;
			for (int i = 0; i < 3; i++)
			{
				PortTradeMenuRow row = new PortTradeMenuRow();
				row.buy = match.ComputePrice(i, CurrentPort);
				row.state = Goods[i];
				// Integer average, e.g. a sum of 100 over 3 units gives 33.
				row.paid_price = Goods[i] > 0 ? GoodsPriceSum[i] / Goods[i] : 0;
				row.can_buy = Money >= row.buy && FreeCargo > 0;
				PortTradeMenu[i] = row;
			}
		}

		public override void InPort()
		{
			// Runs for every player in port; the input handling below applies only to the current
			// local human.
			UpdateShipLevel();
			if (PortTradeMenuDirty)
				BuildPortTradeMenu();
			if (!IsCurrentLocalHumanPlayer())
				return;
			AtGame game = match.Game;
			if (game.ButtonClicked("TradeLabel"))
				PortMenuTab = 0;
			if (game.ButtonClicked("UpgradeLabel"))
			{
				PortMenuTab = 1;
				ShowTutorial(ref match.TutorialMessageShownUpgrade, "TutorialUpgrade");
			}
			if (game.ButtonClicked("QuestsLabel"))
			{
				PortMenuTab = 2;
				ShowTutorial(ref match.TutorialMessageShownQuest, "TutorialQuest");
			}
			if (PortMenuTab == 0)
			{
				for (int i = 0; i < 3; i++)
				{
					// "TradeBuyGood{i}" buys one unit of good i and "TradeStateGood{i}" sells one.
					if (game.ButtonClicked(string.Format("TradeBuyGood{0}", i)))
					{
						PortMenuRow = i;
						SignalCommand(new CommandHumanBuy(i));
					}
					if (game.ButtonClicked(string.Format("TradeStateGood{0}", i)))
					{
						PortMenuRow = i;
						SignalCommand(new CommandHumanSell(i));
					}
				}
			}
			else if (PortMenuTab == 1)
			{
				// Button 0 buys the port's attack type; buttons 1 to 3 map to UpgradePrice indices
				// 3 to 5: cargo, speed and artefact.
				int[] upgrades = { (int)CurrentPort.UpgradeAttack, 3, 4, 5 };
				for (int i = 0; i < upgrades.Length; i++)
				{
					if (game.ButtonClicked(string.Format("Price{0}", i)))
					{
						UpgradeMenuIndex = i;
						SignalCommand(new CommandHumanUpgrade(upgrades[i]));
					}
				}
			}
			else
			{
				for (int i = 0; i < CurrentPort.Quests.Count; i++)
				{
					if (game.ButtonClicked(string.Format("Item{0}", i)))
					{
						QuestMenuIndex = i;
						SignalCommand(new CommandHumanAcceptQuest(i));
					}
				}
			}
			if (game.ButtonClicked("ButtonOk"))
			{
				PlaySound("Confirmation");
				// Leaving the port returns the match to player control.
				match.ChangeState(Match.State.PlayerControl);
			}
		}

		// Buys one unit of a good at the port's price; below 0 when refused (-1 money, -2 cargo space).
		public int Buy(int row)
		{
			// Money is checked before cargo space, so a ship short of both gets -1.
			int price = match.ComputePrice(row, CurrentPort);
			if (Money < price)
				return -1;
			if (FreeCargo <= 0)
				return -2;
			Money -= price;
			Goods[row]++;
			// The paid price is added to the sum so the average stays right.
			GoodsPriceSum[row] += price;
			UpdateShipLevel();
			return price;
		}

		// Sells one unit of a good at the port's price; below 0 when there is none on the ship.
		public int Sell(int row)
		{
			if (Goods[row] <= 0)
				return -1;
			int price = match.ComputePrice(row, CurrentPort);
			// Removes one unit's average share of the sum. E.g. 100 over 3 units drops to 67, then
			// 67 - 33 = 34 over 2, then 34 - 34 = 0 for the last unit, so the sum reaches 0 with
			// the goods.
			GoodsPriceSum[row] -= GoodsPriceSum[row] / Goods[row];
			Goods[row]--;
			Money += price;
			UpdateShipLevel();
			return price;
		}

		static int TablePrice(List<int> table, int index)
		{
			// Any index outside the table gives -1.
			return index >= 0 && index < table.Count ? table[index] : -1;
		}

		// Price of the attack upgrade from level to level + 1; below 0 when there is none.
		public int GetAttackPrice(int level)
		{
			// Level 1 reads the first entry of the table.
			return TablePrice(Global.Settings.AttackUpgradePricesTable, level - 1);
		}

		public int GetCargoPrice(int cargo)
		{
			// Indexed by the cargo gained over the starting cargo, e.g. starting cargo 10 and
			// cargo 12 read the third entry.
			return TablePrice(Global.Settings.CargoUpgradePricesTable, cargo - Global.Settings.PlayerCargo);
		}

		public int GetSpeedPrice(int speed)
		{
			return TablePrice(Global.Settings.SpeedUpgradePricesTable, speed - Global.Settings.PlayerSpeed);
		}

		// index 0-2: attack of that type, 3: cargo, 4: speed, 5: the port's artefact
		// (int.MaxValue: the port has none, 0: already owned).
		public int UpgradePrice(int index)
		{
			switch (index)
			{
				case 3: return GetCargoPrice(Cargo);
				case 4: return GetSpeedPrice(Speed);
				case 5:
					int a = CurrentPort.ArtefactInPort;
					if (a < 0)
						return int.MaxValue;
					if ((ArtefactMask & (1u << a)) != 0)
						return 0;
					// Each purchase of an artefact by any player raises its next price by
					// ArtefactPriceIncrement.
					return Global.Settings.BaseArtefactPrice + Global.Settings.ArtefactPriceIncrement * match.ArtefactPurchases[a];
				// Indices 0 to 2 are cast to AttackType.
				default: return GetAttackPrice(GetAttackByType((AttackType)index).level);
			}
		}

		public bool Upgrade(int index)
		{
			int price = UpgradePrice(index);
			// Refused when there is no price or the item is owned (0 or below), when the port has
			// no artefact (int.MaxValue), or when the money does not cover the price.
			if (price <= 0 || price == int.MaxValue || price > Money)
				return false;
			Money -= price;
			switch (index)
			{
				case 3: Cargo++; break;
				case 4: Speed++; break;
				case 5:
					int a = CurrentPort.ArtefactInPort;
					ArtefactMask |= 1u << a;
					match.ArtefactPurchases[a]++;
					ShowTutorial(ref match.TutorialMessageShownArtefact, "TutorialArtefact");
					break;
				default: GetAttackByType((AttackType)index).level++; break;
			}
			UpdateShipLevel();
			return true;
		}

		// The ship's worth follows every change of money, goods and upgrades.
		public void UpdateShipLevel()
		{
			Wealth = WealthWinnningCondition.ComputeWealth(this);
		}

		#endregion

		#region Fights

		// What a winning monster takes of each good: half of it, rounded up.
		public static int MonsterAttackGoodDecrease(int goods)
		{
			// E.g. 5 units lose 3, 1 unit loses 1, and 0 units lose nothing.
			return (goods + 1) / 2;
		}

		public override int ChooseAttack(bool attacker, Combat combat)
		{
			// The choice is never returned: a clicked attack, whose button is named after its
			// type, is sent as CommandChooseAttack with its index in the list of possible attacks,
			// and -1 is returned either way.
			if (!match.Game.IsLocalPlayer(this))
				return -1;
			List<Attack> attacks = combat.GetPossibleAttacks(this);
			for (int i = 0; i < attacks.Count; i++)
			{
				if (match.Game.ButtonClicked(attacks[i].type.ToString()))
				{
					SignalCommand(new CommandChooseAttack(attacker, i));
					break;
				}
			}
			return -1;
		}

		public override void AttackStarted()
		{
			AttackedThisTurn = true;
			ShowTutorial(ref match.TutorialMessageShownFight, "TutorialFight");
		}

		public override void Attacked(Player attacker)
		{
			ShowTutorial(ref match.TutorialMessageShownFight, "TutorialFight");
		}

		// A beaten ship is not sunk: it loses goods to a monster and money to a ship (WinReward).
		public override void AttackLost(Player winner)
		{
			if (winner is Monster)
			{
				for (int i = 0; i < 3; i++)
				{
					int d = MonsterAttackGoodDecrease(Goods[i]);
					// The price sum shrinks in proportion, e.g. 100 over 4 units losing 2 drops by
					// 50; it is skipped when nothing is lost, which also avoids dividing by zero
					// goods.
					if (d > 0)
						GoodsPriceSum[i] -= GoodsPriceSum[i] * d / Goods[i];
					Goods[i] -= d;
				}
			}
			UpdateShipLevel();
		}

		// An attacker whose victim is still afloat bounces back to where it came from.
		public override void AttackFinished()
		{
			Player victim = match.combat.victim;
			// Only the host sends this move, and only when the victim survived, shares the
			// attacker's tile, and a previous position is known.
			if (match.Game.IsHost && victim.Alive && victim.ShipX == ShipX && victim.ShipY == ShipY && LastPosition != null)
			{
				MapPath back = new MapPath(new MapPathPoint(ShipX, ShipY));
				back.points.Add(new MapPathPoint(LastPosition.x, LastPosition.y));
				SignalCommand(new CommandStartMove(back, false));
				// StartMove counts one move for this two-point path, so this decrement makes the
				// bounce free.
				TileMovesInThisTurn--;
			}
			UpdateShipLevel();
		}

		#endregion

		public override void WriteTo(BinaryWriter w)
		{
			// The fields must be written in exactly the order ReadFrom reads them.
			base.WriteTo(w);
			for (int i = 0; i < 3; i++)
			{
				w.Write(Goods[i]);
				w.Write(GoodsPriceSum[i]);
			}
			w.Write(ArtefactMask);
			w.Write(AllArtefactsFound);
			w.Write(TileMovesInThisTurn);
			w.Write(AttackedThisTurn);
			w.Write(AttackedFinalMonsterInThisTurn);
			w.Write(ExtraSpeedTurn);
			w.Write(SlowdownTurn);
			w.Write(GoalMsgDisplayed);
			w.Write(TurnStartMsgDisplayed);
			w.Write(VisitedPorts.Count);
			foreach (Port p in VisitedPorts)
				w.Write(match.Map.Ports.IndexOf(p));
			// Visibility is written row by row, x varying fastest, matching ReadFrom.
			for (int y = 0; y < VisibleBitmap.GetLength(1); y++)
				for (int x = 0; x < VisibleBitmap.GetLength(0); x++)
					w.Write(VisibleBitmap[x, y]);
		}

		public override void ReadFrom(BinaryReader r)
		{
			base.ReadFrom(r);
			for (int i = 0; i < 3; i++)
			{
				Goods[i] = r.ReadInt32();
				GoodsPriceSum[i] = r.ReadInt32();
			}
			ArtefactMask = r.ReadUInt32();
			AllArtefactsFound = r.ReadBoolean();
			TileMovesInThisTurn = r.ReadInt32();
			AttackedThisTurn = r.ReadBoolean();
			AttackedFinalMonsterInThisTurn = r.ReadBoolean();
			ExtraSpeedTurn = r.ReadInt32();
			SlowdownTurn = r.ReadInt32();
			GoalMsgDisplayed = r.ReadBoolean();
			TurnStartMsgDisplayed = r.ReadBoolean();
			int visited = r.ReadInt32();
			for (int i = 0; i < visited; i++)
				VisitedPorts.Add(match.Map.Ports[r.ReadInt32()]);
			// VisibleBitmap must already have the saved dimensions.
			for (int y = 0; y < VisibleBitmap.GetLength(1); y++)
				for (int x = 0; x < VisibleBitmap.GetLength(0); x++)
					VisibleBitmap[x, y] = r.ReadBoolean();
			// After loading, the cursor is placed on the ship.
			CursorX = ShipX;
			CursorY = ShipY;
		}
	}
}
