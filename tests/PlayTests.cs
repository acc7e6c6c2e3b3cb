/*
 * Plays matches through the game's own input paths (clicks on the virtual screen through GameHost,
 * commands signalled and flushed as play would send them, and match time run in steps) and checks
 * sailing, minimap clouds, trading, upgrades, artefacts, quests, fights, pickups, turns, winning,
 * the tutorial's end, the trial limit and the loser bonus. The helpers build on each other: SailTo
 * turns a computed path into a move command, EnterPort runs time until the ship is in the port,
 * TakeMoneyPickup sails onto a pickup spawned beside the ship, and Drawn renders the game view off
 * screen to read a region's pixels. Most tests start a new match on the Island Hopping map.
 */
using System;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

namespace At.Tests
{
	public class PlayTests
	{
		static AtGame Game { get { return GameHost.Game; } }

		static Match Start()
		{
			return GameHost.StartMatch(GameHost.MapIndex("Island Hopping"));
		}

		// A free water tile next to the ship.
		static MapPathPoint FreeNeighbour(Match m, HumanPlayer hp)
		{
			// Four (dx, dy) pairs in order left, right, up, down; the first tile inside the map
			// with no flags at all is returned.
			int[] d = { -1, 0, 1, 0, 0, -1, 0, 1 };
			for (int i = 0; i < 8; i += 2)
				if (m.IsValidTilePos(hp.ShipX + d[i], hp.ShipY + d[i + 1]) && m.TileAttributes[hp.ShipX + d[i], hp.ShipY + d[i + 1]].Flags == TileAttributeFlags.Nothing)
					return new MapPathPoint(hp.ShipX + d[i], hp.ShipY + d[i + 1]);
			// Reached when all four neighbours are off the map or carry any flag, such as
			// obstacle, port, player or pickup.
			throw new InvalidOperationException("no free tile");
		}

		// Sets the ship sailing to a port through the move commands.
		static HumanPlayer SailTo(Match m, Port port)
		{
			HumanPlayer hp = m.single_human_player;
			MapPath[,] bmp;
			// The search gets the map's tile count as its limit and Obstacle plus a Player, Port
			// and Pickup set as flag arguments; the bmp output is not used.
			hp.SignalCommand(new Player.CommandStartMove(m.ComputePath(new MapPathPoint(hp.ShipX, hp.ShipY), new MapPathPoint(port.X, port.Y), m.MapWidth * m.MapHeight, TileAttributeFlags.Obstacle, TileAttributeFlags.Player | TileAttributeFlags.Port | TileAttributeFlags.Pickup, out bmp), true));
			// Each SignalCommand in these tests is followed by a flush, so the command is passed
			// on before match time runs.
			hp.FlushLocalCommands();
			return hp;
		}

		// Sails the ship into a port; reaching its tile enters it.
		static HumanPlayer EnterPort(Match m, Port port)
		{
			HumanPlayer hp = SailTo(m, port);
			// Play advances the match 0.25 s at a time, at most 400 steps.
			Assert.True(GameHost.Play(() => m.state == Match.State.PlayerInPort));
			Assert.Same(port, hp.CurrentPort);
			GameHost.Frames(1);
			return hp;
		}

		// Sails onto a money pickup placed next to the ship and closes its message.
		static MapPathPoint TakeMoneyPickup(Match m, HumanPlayer hp)
		{
			MapPathPoint tile = FreeNeighbour(m, hp);
			m.SignalCommand(new CommandSpawnPickup(tile.x, tile.y, Pickup.Type.Money));
			m.FlushLocalCommands();
			GameHost.ClickTile(tile.x, tile.y);
			Assert.True(GameHost.Play(() => m.PlayerMessages.Count > 0));
			GameHost.CloseMessages();
			return tile;
		}

		// The pixels that the game view draws into a region of a port's screen, once it has faded in.
		static Color[] Drawn(string screen, string region)
		{
			// Waits until the port dialog has fully faded in, so that the pixels read are final.
			GameHost.RunUntil(() => Game.GetDialogOpacity(Game.match.ShowInPortStartTime) >= 1);
			GraphicsDevice gd = Game.GraphicsDevice;
			RenderTarget2D rt = new RenderTarget2D(gd, gd.PresentationParameters.BackBufferWidth, gd.PresentationParameters.BackBufferHeight);
			gd.SetRenderTarget(rt);
			Game.GetGameControlMode().Draw(new GameTime(TimeSpan.FromSeconds(Game.RealTime), TimeSpan.Zero));
			// The render target is unset right after drawing, so later frames go to the screen
			// again.
			gd.SetRenderTarget(null);
			FRectangle r = GameHost.Region(screen, region);
			float s = rt.Height / 1080f;
			// Virtual coordinates assume a height of 1080; with a 720-pixel back buffer, s is 2/3
			// and a region at x = 300 starts at pixel 200. Casts truncate.
			Rectangle px = new Rectangle((int)(r.X * s), (int)(r.Y * s), (int)(r.Width * s), (int)(r.Height * s));
			Color[] c = new Color[px.Width * px.Height];
			rt.GetData(0, px, c, 0, c.Length);
			rt.Dispose();
			return c;
		}

		static Port TradePort(Match m)
		{
			// A trade port is one with no artefact, where ArtefactInPort is negative.
			return m.Map.Ports.First(p => p.ArtefactInPort < 0);
		}

		[Fact]
		public void ShipSailsWhereClickedAndNoFurtherThanItsSpeed()
		{
			Match m = Start();
			HumanPlayer hp = m.single_human_player;
			hp.UpdateTargets();
			// UpdateTargets fills PossibleTargetTiles; the target is a free tile exactly one full
			// turn of speed away.
			MapPathPoint target = hp.PossibleTargetTiles.First(p => hp.DistanceTo(p.x, p.y) == hp.GetSpeed() && m.TileAttributes[p.x, p.y].Flags == TileAttributeFlags.Nothing);

			GameHost.ClickTile(target.x, target.y);
			Assert.True(GameHost.Play(() => m.state == Match.State.PlayerControl && hp.ShipX == target.x && hp.ShipY == target.y));
			// Reaching it uses up all of this turn's moves.
			Assert.Equal(hp.GetSpeed(), hp.TileMovesInThisTurn);

			MapPathPoint next = FreeNeighbour(m, hp);
			hp.UpdateTargets();
			Assert.Empty(hp.PossibleTargetTiles);
			GameHost.ClickTile(next.x, next.y);
			// Eight steps of 0.25 s show the ship staying put, since no move is left.
			GameHost.Play(() => false, 8);
			Assert.Equal(target.x, hp.ShipX);
			Assert.Equal(target.y, hp.ShipY);
		}

		[Fact]
		public void TheMinimapCloudsTheSeaNotYetSeen()
		{
			Match m = Start();
			GameHost.Frames(1);
			// The minimap render target is a private field, read by reflection.
			RenderTarget2D rt = (RenderTarget2D)typeof(GameControlMode).GetField("rt_minimap", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Game.GetGameControlMode());
			Color[] px = new Color[rt.Width * rt.Height];
			rt.GetData(px);
			Texture2D clouds = Game.GetIcon("minimap_clouds").TextureHandle;
			Color[] cloud = new Color[clouds.Width * clouds.Height];
			clouds.GetData(cloud);
			int mb = m.MapBorder;
			// VisibleBitmap is indexed with the map border added; the island chosen is one whose
			// top-left mask cell is land and not yet seen.
			Island isle = m.Map.Islands.First(i => !m.single_human_player.VisibleBitmap[i.X + mb, i.Y + mb] && i.Mask.IsUsed(0, 0));

			// Each tile takes 8 minimap pixels, sampled at its centre: an island at (3, 2) with a
			// border of 2 reads pixel (44, 36), which must equal the cloud texture's first pixel.
			Assert.Equal(cloud[0], px[((isle.Y + mb) * 8 + 4) * rt.Width + (isle.X + mb) * 8 + 4]);

			// a fast move reveals the sea around each tile that it passes
			HumanPlayer hp = SailTo(m, m.Map.Ports.OrderBy(p => m.single_human_player.DistanceTo(p.X, p.Y)).Last());
			Assert.True(GameHost.Play(() => m.state == Match.State.PlayerInPort));
			// Every tile inside the map within a circle of radius r (dx² + dy² ≤ r²) around each
			// point of the path must be visible.
			int r = hp.VisibleRadius;
			foreach (MapPathPoint p in hp.MovementPath.points)
				for (int dy = -r; dy <= r; dy++)
					for (int dx = -r; dx <= r; dx++)
						Assert.True(dx * dx + dy * dy > r * r || !m.IsValidTilePos(p.x + dx, p.y + dy) || hp.VisibleBitmap[p.x + dx + mb, p.y + dy + mb]);
		}

		[Fact]
		public void BuyingAGoodCostsItsPriceAndFillsCargo()
		{
			Match m = Start();
			Port port = TradePort(m);
			HumanPlayer hp = EnterPort(m, port);
			int money = hp.Money;

			GameHost.ClickRegion("GameInPortTrade", "TradeBuyGood1");

			// Buying good 1 takes its port price, adds one unit, and records that price in
			// GoodsPriceSum.
			Assert.Equal(money - port.StaticGoodsPrices[1], hp.Money);
			Assert.Equal(1, hp.Goods[1]);
			Assert.Equal(port.StaticGoodsPrices[1], hp.GoodsPriceSum[1]);
			// The trade menu row is checked only after a control-mode update.
			GameHost.Update();
			Assert.Equal(1, hp.PortTradeMenu[1].state);
		}

		[Fact]
		public void SellingAGoodPaysThePortsPrice()
		{
			Match m = Start();
			Port port = TradePort(m);
			HumanPlayer hp = EnterPort(m, port);
			hp.Goods[2] = 2;
			hp.GoodsPriceSum[2] = 10;
			int money = hp.Money;

			GameHost.ClickRegion("GameInPortTrade", "TradeStateGood2");

			Assert.Equal(money + port.StaticGoodsPrices[2], hp.Money);
			Assert.Equal(1, hp.Goods[2]);
			// Selling one of two units priced 10 in total leaves 5 for the unit kept.
			Assert.Equal(5, hp.GoodsPriceSum[2]);
		}

		[Fact]
		public void BuyWithTooLittleMoneyOrNoSpaceIsRefused()
		{
			Match m = Start();
			HumanPlayer hp = EnterPort(m, TradePort(m));
			hp.Money = 0;
			GameHost.ClickRegion("GameInPortTrade", "TradeBuyGood0");
			GameHost.Update();
			// With no money, no unit is bought, and the row reports that it cannot buy.
			Assert.Equal(0, hp.Goods[0]);
			Assert.False(hp.PortTradeMenu[0].can_buy);

			hp.Money = 1000;
			hp.Goods[0] = hp.Cargo;
			GameHost.ClickRegion("GameInPortTrade", "TradeBuyGood1");
			// With the cargo full of good 0, good 1 can't be bought, and its state cell, which
			// sells in the test above, changes nothing while none is held.
			GameHost.ClickRegion("GameInPortTrade", "TradeStateGood1");
			Assert.Equal(0, hp.Goods[1]);
			Assert.Equal(1000, hp.Money);
		}

		[Fact]
		public void UpgradesRaiseAttackCargoAndSpeedForTheirPrice()
		{
			Match m = Start();
			Port port = TradePort(m);
			HumanPlayer hp = EnterPort(m, port);
			hp.Money = 1000;
			GameHost.ClickRegion("GameInPortTrade", "UpgradeLabel");
			// The UpgradeLabel button switches to tab 1.
			Assert.Equal(1, hp.PortMenuTab);
			int level = hp.GetAttackByType(port.UpgradeAttack).level, cargo = hp.Cargo, speed = hp.Speed;
			// The cost is summed before buying from the prices of the port's attack upgrade and
			// upgrades 3 and 4, which Price0 to Price2 buy in that order.
			int cost = hp.UpgradePrice((int)port.UpgradeAttack) + hp.UpgradePrice(3) + hp.UpgradePrice(4);

			GameHost.ClickRegion("GameInPortUpgrade", "Price0");
			GameHost.ClickRegion("GameInPortUpgrade", "Price1");
			GameHost.ClickRegion("GameInPortUpgrade", "Price2");

			Assert.Equal(level + 1, hp.GetAttackByType(port.UpgradeAttack).level);
			Assert.Equal(cargo + 1, hp.Cargo);
			Assert.Equal(speed + 1, hp.Speed);
			Assert.Equal(1000 - cost, hp.Money);
		}

		[Fact]
		public void AnArtefactCanBeBoughtAndGetsDearerForTheNextBuyer()
		{
			Match m = GameHost.StartMatch(GameHost.MapIndex("Merchant Race"));
			Port port = m.Map.Ports.First(p => p.ArtefactInPort >= 0);
			HumanPlayer hp = EnterPort(m, port);
			int money = hp.Money;
			int price = Global.Settings.BaseArtefactPrice;
			// Upgrade 5 is the artefact; the first buyer pays the base price.
			Assert.Equal(price, hp.UpgradePrice(5));
			GameHost.ClickRegion("GameInPortTrade", "UpgradeLabel");

			GameHost.ClickRegion("GameInPortUpgrade", "Price3");

			// Only the bit of the port's artefact is set: artefact 2 gives mask 4.
			Assert.Equal(1u << port.ArtefactInPort, hp.ArtefactMask);
			Assert.Equal(Match.State.PlayerInPort, m.state);
			Assert.Equal(money - price, hp.Money);
			// A second buy of the same artefact is refused.
			Assert.False(hp.Upgrade(5));
			HumanPlayer next = new ValidHumanPlayers(m).Cast<HumanPlayer>().First(p => p != hp);
			next.CurrentPort = port;
			// Setting CurrentPort lets another captain's quote use this port; it has risen by the
			// price increment.
			Assert.Equal(price + Global.Settings.ArtefactPriceIncrement, next.UpgradePrice(5));
		}

		[Fact]
		public void AQuestIsAcceptedInPortAndShowsOnTheQuestScreen()
		{
			Match m = Start();
			Port port = m.Map.Ports.First(p => p.Quests.Count > 0);
			m.SignalCommand(new CommandFightQuest(m, port, 6)); // a second quest to choose, unlike the first
			m.FlushLocalCommands();
			HumanPlayer hp = EnterPort(m, port);
			GameHost.ClickRegion("GameInPortTrade", "QuestsLabel");
			GameHost.CloseMessages();

			GameHost.ClickRegion("GameInPortQuests", "Item0");

			Assert.Same(port.Quests[0], hp.Quests.Single());
			Assert.Equal(hp.Id, port.Quests[0].Accepted.Single().PlayerId);
			Color[] description = Drawn("GameInPortQuests", "QuestDescription");
			// Two renders of the same selection must match, so the difference checked at 788 can
			// only come from choosing another quest.
			Assert.Equal(description, Drawn("GameInPortQuests", "QuestDescription"));
			GameHost.ClickRegion("GameInPortQuests", "Item1");
			Assert.NotEqual(description, Drawn("GameInPortQuests", "QuestDescription")); // the chosen quest's description shows
			GameHost.ClickRegion("GameInPortQuests", "ButtonOk");
			Assert.Equal(Match.State.PlayerControl, m.state);
			GameHost.ClickRegion("Game", "QuestButton");
			// The quest button opens the info view on its first tab.
			Assert.True(hp.ShowInfo);
			Assert.Equal(0, hp.ShowInfoTab);
		}

		[Fact]
		public void AFightWithAMonsterIsPlayedCardByCardToTheEnd()
		{
			Match m = Start();
			HumanPlayer hp = m.single_human_player;
			// Every attack is set to level 6; the test then expects the monster removed and money
			// gained.
			foreach (Attack a in hp.Attacks)
				a.level = 6;
			MapPathPoint tile = FreeNeighbour(m, hp);
			Monster monster = Game.CreateMonster(tile.x, tile.y, 1, 1);
			m.SignalCommand(new CommandSpawnMonster(monster));
			m.FlushLocalCommands();
			// The monster is fetched as the match holds it after the spawn command.
			Player victim = m.GetPlayerAt(tile.x, tile.y, hp);

			GameHost.ClickTile(tile.x, tile.y);
			Assert.True(GameHost.Play(() => m.state == Match.State.PlayerAttack));
			Assert.Same(victim, m.combat.victim);
			// At most 60 rounds: whenever the attacker still has to choose, the top attack is
			// clicked, otherwise half a second of match time passes.
			for (int i = 0; i < 60 && m.combat.state != Combat.State.FightFinished; i++)
			{
				if (m.combat.state == Combat.State.PlayerInput && m.combat.attacker_input && m.combat.attacker_chosen_attack < 0)
					GameHost.ClickRegion("GameAttack", "TopAttack0");
				else
					m.Update(0.5);
			}
			Assert.Empty(m.combat.victim_attacks_left);
			int money = hp.Money;
			GameHost.ClickRegion("GameAttack", "ButtonOk");
			GameHost.Frames(1);

			Assert.False(m.Players.ContainsValue(victim));
			Assert.True(hp.Money > money);
			Assert.Equal(Match.State.PlayerControl, m.state);
		}

		[Fact]
		public void AFightBetweenAComputerCaptainAndAMonsterEndsAndTheTurnsGoOn()
		{
			Match m = GameHost.StartMatch(GameHost.MapIndex("Merchant Race"));
			// The computer captain is the first valid captain for which IsHumanPlayer is false.
			HumanPlayer ai = new ValidHumanPlayers(m).Cast<HumanPlayer>().First(p => !Match.IsHumanPlayer(p));
			foreach (Attack a in ai.Attacks)
				a.level = 6;
			MapPathPoint tile = FreeNeighbour(m, ai);
			Monster monster = Game.CreateMonster(tile.x, tile.y, 1, 1);
			monster.SetAI_Wander(3, 3);
			m.SignalCommand(new CommandSpawnMonster(monster));
			m.FlushLocalCommands();
			Player spawned = m.GetPlayerAt(tile.x, tile.y, ai);
			// Zeroing the money makes any reward from the fight show.
			ai.Money = 0;

			GameHost.ClickRegion("Game", "EndTurnButton");

			Assert.True(GameHost.Play(() => m.Turn == 2 && m.state == Match.State.PlayerControl));
			// The computer captain's fight ran silently, without being shown to the player.
			Assert.True(m.combat.Silent);
			Assert.False(m.Players.ContainsValue(spawned));
			Assert.True(ai.Money > 0);
		}

		[Fact]
		public void AMoneyPickupGivesMoney()
		{
			Match m = Start();
			HumanPlayer hp = m.single_human_player;
			int money = hp.Money;

			MapPathPoint tile = TakeMoneyPickup(m, hp);

			// The gain must lie between the settings' pickup minimum and maximum.
			Assert.InRange(hp.Money - money, Global.Settings.PickupMoneyMin, Global.Settings.PickupMoneyMax);
			Assert.Null(m.GetPlayerAt(tile.x, tile.y, hp));
		}

		[Fact]
		public void EndingTheTurnLetsTheOthersMoveAndStartsANewTurn()
		{
			Match m = Start();
			GameHost.ClickRegion("Game", "EndTurnButton");
			// Ending the turn takes the player out of PlayersInTurn.
			Assert.DoesNotContain(m.single_human_player, m.PlayersInTurn);

			Assert.True(GameHost.Play(() => m.Turn == 2));
			Assert.Same(m.single_human_player, m.GetCurrentPlayer());
			m.Update(0);
			// One update with no time passing posts the turn message: with 10 trial turns, turn 2
			// shows 8 turns left of 10.
			Assert.Equal(string.Format(Game.GetText("TurnStartedTrial"), m.single_human_player.Name, 2, m.TrialTurns - 2, m.TrialTurns), m.PlayerMessages.Last().msg);
		}

		[Fact]
		public void AWonMatchEndsOnTheGameOverScreenAndFlagsTheMap()
		{
			MainMenu mm = GameHost.ToMainMenu();
			GameHost.ClickMenuItem(Game.GetText("MainMenuNewGame"));
			Menu new_game = mm.cur_menu;
			GameHost.ClickMenuItem(Game.GetText("MainMenuStart"));
			Match m = Game.match;
			GameHost.CloseMessages();
			// The wealth condition with 1 is expected to be met on the next frame.
			m.WinCondition = new WealthWinnningCondition(m, 1);

			GameHost.Frames(1);
			Assert.True(m.GameOver);
			Assert.Equal(m.single_human_player.Id, m.WinnerId);
			// The win marks this map and difficulty finished in the current settings.
			Assert.True(Game.CurrentSettings.IsMapFinished(m.WinSetMap, m.WinSetDiff));
			// More than 4.1 s of real time pass after game over before its OK button is clicked.
			Assert.True(GameHost.RunUntil(() => Game.RealTime - m.GameOverStartTime > 4.1));
			GameHost.ClickRegion("GameOverVictory", "ButtonOk");

			Assert.IsType<MainMenu>(Game.CurrentControlMode);
			// The new-game submenu's first entry now carries the finished flag.
			Assert.True(mm.root_menu.menu_items.First(mi => mi.text == Game.GetText("MainMenuNewGame")).child_menu.menu_items[0].flag);
		}

		[Theory]
		[InlineData("ButtonOk")]
		[InlineData("ButtonCancel")]
		public void TheTutorialEndsOnceItsMessagesAreClosedAndTheQuestsRewardIsPaid(string hints)
		{
			GameHost.ToMainMenu();
			GameHost.ClickMenuItem(Game.GetText("MainMenuTutorial"));
			GameHost.ClickRegion("Tutorial", "ButtonOK");
			GameHost.Frames(2);
			// Ok keeps the tutorial hints on and Cancel turns them off; the check at 921 expects
			// TutorialWin only after Ok.
			GameHost.ClickRegion("PlayerControlMessage", hints);
			GameHost.CloseMessages();
			Match m = Game.match;
			HumanPlayer hp = m.single_human_player;
			ExplorationQuest q = m.Map.Ports.SelectMany(p => p.Quests).OfType<ExplorationQuest>().First();
			// The test expects AcceptByPlayer to return 0.
			Assert.Equal(0, q.AcceptByPlayer(hp));
			int money = hp.Money;

			SailTo(m, m.Map.Ports.First(p => q.GetDestination() == p.Name));
			Assert.True(GameHost.Play(() => m.WinCondition.GetWinnerId() == hp.Id));
			m.Update(0);
			// A winner is known, but the match is not over until the tutorial's messages are
			// closed.
			Assert.False(m.GameOver);
			Assert.Equal(hints == "ButtonOk", m.PlayerMessages.Any(pm => pm.msg == Game.GetText("TutorialWin")));
			GameHost.CloseMessages();

			Assert.True(GameHost.Play(() => m.GameOver));
			Assert.Equal(money + q.ComputeQuestReward(), hp.Money);
			// After the reward is paid, Wealth must equal the wealth computed from the player.
			Assert.Equal(WealthWinnningCondition.ComputeWealth(hp), hp.Wealth);
		}

		[Fact]
		public void PastTheTrialTurnsUpsellShowsAndBackReturnsToTheMainMenu()
		{
			Match m = Start();
			Assert.Equal(MainMenu.TrialTurnCount, m.TrialTurns);
			// One turn past the trial limit, the next frame switches to Upsell.
			m.Turn = m.TrialTurns + 1;

			GameHost.Frames(1);
			Assert.IsType<Upsell>(Game.CurrentControlMode);
			GameHost.ClickRegion("Upsell", "ButtonBack");

			Assert.IsType<MainMenu>(Game.CurrentControlMode);
		}

		[Fact]
		public void LeavingThroughTheGameMenuPassesThroughUpsellInTheTrial()
		{
			Start();
			GameHost.ClickRegion("Game", "MenuButton");
			Assert.True(Game.match.GameMenuActive);
			GameHost.ClickRegion("GameMenu", "MenuItem3");
			// The game menu's fourth item, then its first, leads to Upsell during the trial.
			GameHost.ClickRegion("GameMenu", "MenuItem0");
			Assert.IsType<Upsell>(Game.CurrentControlMode);

			GameHost.ClickRegion("Upsell", "ButtonBack");

			Assert.IsType<MainMenu>(Game.CurrentControlMode);
			Assert.False(Game.match.GameMenuActive);
		}

		[Fact]
		public void TheLooserGetsABonusFromPickups()
		{
			Match m = GameHost.StartMatch(GameHost.MapIndex("Merchant Race"));
			HumanPlayer hp = m.single_human_player;
			HumanPlayer rich = new ValidHumanPlayers(m).Cast<HumanPlayer>().First(p => p != hp);
			Assert.False(m.IsLooserBonusActive(hp));
			rich.Money += Global.Settings.LooserBonusThreshold + 50;
			// The rich captain's ship level is refreshed before the bonus is checked again.
			rich.UpdateShipLevel();
			Assert.True(m.IsLooserBonusActive(hp));

			int money = hp.Money;
			TakeMoneyPickup(m, hp);
			// The gain is at least the minimum times the multiplier, rounded up: a minimum of 50
			// at 1.5 gives 75.
			Assert.True(hp.Money - money >= Math.Ceiling(Global.Settings.PickupMoneyMin * Global.Settings.LooserBonusMultiplier));
		}

		[Fact]
		public void AnExploreQuestPaysItsRewardAndAnOverdueOneFails()
		{
			Match m = Start();
			HumanPlayer hp = m.single_human_player;
			Port port = m.Map.Ports.First(p => p.Quests.OfType<ExplorationQuest>().Any());
			ExplorationQuest q = port.Quests.OfType<ExplorationQuest>().First();
			Assert.Equal(0, q.AcceptByPlayer(hp));
			Port target = m.Map.Ports.First(p => q.GetDestination() == p.Name);
			int money = hp.Money;
			EnterPort(m, target);
			// One update with no time passing follows the arrival, and the messages are closed
			// before the reward is checked.
			m.Update(0);
			GameHost.CloseMessages();
			Assert.Equal(money + q.ComputeQuestReward(), hp.Money);
			Assert.Empty(hp.Quests);

			FightQuest fq = new FightQuest(m, 1, port, 5, 2, new ValidMonsters(m).Cast<Monster>().First().Id);
			port.Quests.Add(fq);
			fq.AcceptByPlayer(hp);
			m.Turn += 3;
			// Three turns later, one update fails the fight quest, names its destination in the
			// message, and empties Accepted.
			m.Update(0);
			Assert.Equal(string.Format(Game.GetText("QuestFailed"), fq.GetDestination()), m.PlayerMessages.Last().msg);
			Assert.Empty(fq.Accepted);
		}
	}
}
