/*
 * Starts matches through the main menu and GameHost and checks each result against its source: a
 * template map's size, islands, players, monsters, pickups and artefacts; the size-dependent
 * settings of generated maps; the tutorial's first screen and question; the tile flags that
 * islands and ports set; and how goods prices rank by distance from each goods centre. All tests
 * share GameHost's single game, so each one first returns to the main menu or starts a fresh
 * match.
 */
using System.Linq;
using Xunit;

namespace At.Tests
{
	public class MatchStartTests
	{
		[Fact]
		public void NewGameMenuStartsATemplateMap()
		{
			AtGame game = GameHost.Game;
			GameHost.ToMainMenu();
			// ClickMenuItem searches cur_menu, so ToMainMenu has to reset it to the root menu
			// first.
			GameHost.ClickMenuItem(game.GetText("MainMenuNewGame"));
			GameHost.ClickMenuItem(game.GetText("MainMenuStart"));

			Assert.IsType<GameControlMode>(game.CurrentControlMode);
			// The test expects Start to play the first template in GameMaps.
			MapTemplate t = (game.GetControlMode("MainMenu") as MainMenu).GameMaps[0];
			Match m = game.match;
			Assert.Equal(t.Width, m.Map.Width);
			Assert.Equal(t.Island.Count, m.Map.Islands.Count);
			// One human captain plus one per AI entry of the template; Cast<object>() makes the
			// collection countable with LINQ.
			Assert.Equal(1 + t.AiInit.Count, new ValidHumanPlayers(m).Cast<object>().Count());
			foreach (MapTemplateWanderMonster wm in t.WanderMonsters)
				Assert.Equal(wm.Name, (m.GetPlayerAt(wm.X, wm.Y, null) as Monster).Name);
			foreach (MapTemplatePickup p in t.Pickups)
				Assert.IsAssignableFrom<Pickup>(m.GetPlayerAt(p.X, p.Y, null));
			// Both sides are sorted, so only the set of artefact numbers has to match, not which
			// port holds which.
			Assert.Equal(t.Artefacts.Select(a => a.Artefact).OrderBy(a => a), m.Map.Ports.Where(p => p.ArtefactInPort >= 0).Select(p => p.ArtefactInPort).OrderBy(a => a));
			Assert.Equal(t.StartPositions[0].X, m.single_human_player.ShipX);
			Assert.Equal(1, m.Turn);
		}

		[Fact]
		public void GeneratedMapFollowsItsSettings()
		{
			AtGame game = GameHost.Game;
			// Indexes from GameMaps.Count upward are passed as the three generated map sizes, 0 to
			// 2, all on difficulty 2.
			int generated = (game.GetControlMode("MainMenu") as MainMenu).GameMaps.Count;
			int[] width = { 20, 28, 36 }, height = { 16, 22, 28 };
			for (int size = 0; size < 3; size++)
			{
				Match m = GameHost.StartMatch(generated + size, 2);

				Assert.Equal(width[size], m.Map.Width);
				Assert.Equal(height[size], m.Map.Height);
				// The player count grows with the size: size 0 gives 2 captains, size 2 gives 4.
				Assert.Equal(2 + size, new ValidHumanPlayers(m).Cast<object>().Count());
				Assert.Equal(3, m.Map.Ports.Count(p => p.ArtefactInPort >= 0));
				Assert.IsType<FinalMonsterWinningCondition>(m.WinCondition);
				Assert.NotEmpty(m.Map.BestUpgradePairs);
			}
		}

		[Fact]
		public void TutorialShowsItsScreenThenAsksItsQuestion()
		{
			AtGame game = GameHost.Game;
			GameHost.ToMainMenu();
			GameHost.ClickMenuItem(game.GetText("MainMenuTutorial"));
			// The tutorial first shows the Tutorial screen; its OK button then opens the match.
			Assert.IsType<ShowScreen>(game.CurrentControlMode);

			GameHost.ClickRegion("Tutorial", "ButtonOK");
			GameHost.Frames(2);

			Assert.IsType<GameControlMode>(game.CurrentControlMode);
			Assert.True(game.match.WinCondition.IsTutorial);
			Match.PlayerMessage question = game.match.PlayerMessages[0];
			Assert.Equal(game.GetText("TutorialQuestion"), question.msg);
			// The question has two buttons; choosing Ok turns the tutorial messages on, and the
			// next message is TutorialStart.
			Assert.Equal(2, question.button_count);
			GameHost.ClickRegion("PlayerControlMessage", "ButtonOk");
			Assert.True(game.match.TutorialMessagesActive);
			Assert.Equal(game.GetText("TutorialStart"), game.match.PlayerMessages[0].msg);
		}

		[Fact]
		public void IslandsMarkObstaclesAndPortsMarkPortTiles()
		{
			Match m = GameHost.StartMatch(0);
			foreach (Island isle in m.Map.Islands)
				for (int y = 0; y < isle.Mask.Height; y++)
					for (int x = 0; x < isle.Mask.Width; x++)
						Assert.Equal(isle.Mask.IsUsed(x, y), (m.TileAttributes[isle.X + x, isle.Y + y].Flags & TileAttributeFlags.Obstacle) != 0);
			foreach (Port p in m.Map.Ports)
				Assert.Equal(TileAttributeFlags.Port, m.TileAttributes[p.X, p.Y].Flags & (TileAttributeFlags.Port | TileAttributeFlags.Obstacle));
		}

		[Fact]
		public void PricesRiseWithDistanceFromAGoodsCentre()
		{
			Map map = GameHost.StartMatch(0).Map;
			MapPathPoint[] centres = { map.TeaCenter, map.SpiceCenter, map.FruitCenter };
			for (int g = 0; g < 3; g++)
			{
				// For goods g, ports are sorted by distance to that goods' centre; OrderBy is
				// stable, so ports at equal distance keep their list order.
				int[] prices = map.Ports.OrderBy(p => map.Distance(p.X, p.Y, centres[g].x, centres[g].y)).Select(p => p.StaticGoodsPrices[g]).ToArray();
				Assert.True(prices.First() < prices.Last());
				// Prices must never fall along that order, and the check at 448 adds that the
				// nearest port is strictly cheaper than the farthest.
				Assert.Equal(prices.OrderBy(x => x), prices);
			}
		}
	}
}
