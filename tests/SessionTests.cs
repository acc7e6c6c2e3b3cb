using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Xunit;

namespace At.Tests
{
	public class SessionTests
	{
		static AtGame Game { get { return GameHost.Game; } }

		[Fact]
		public void AHostedNetworkGamePlaysThroughTheSession()
		{
			MainMenu mm = GameHost.ToMainMenu();
			GameHost.ClickMenuItem(Game.GetText("MainMenuNewGame"));
			GameHost.ClickMenuItem(Game.GetText("MainMenuNetworkGame"));
			Assert.IsType<GameControlMode>(Game.CurrentControlMode);
			Assert.True(Game.NetIsOk);
			HumanPlayer hp = Game.match.single_human_player;
			Assert.Same(hp, Game.ns.LocalGamers[0].Tag);
			GameHost.CloseMessages();

			GameHost.ClickRegion("Game", "EndTurnButton");
			Assert.True(GameHost.RunUntil(() => Game.match.Turn == 2));
			Assert.True(hp.stat_packet_max > 0);
			Assert.True(Game.ns.LocalGamers[0].IsDataAvailable);

			GameHost.ClickRegion("Game", "MenuButton");
			GameHost.ClickRegion("GameMenu", "MenuItem3");
			GameHost.ClickRegion("GameMenu", "MenuItem0");
			GameHost.ClickRegion("Upsell", "ButtonBack");
			Assert.IsType<MainMenu>(Game.CurrentControlMode);
			Assert.Null(Game.ns);
		}

		[Fact]
		public void AMatchLeftByClosingTheProgramIsContinuedFromTheMainMenu()
		{
			Match m = GameHost.StartMatch(GameHost.MapIndex("Merchant Race"));
			HumanPlayer hp = m.single_human_player;
			hp.Money = 77;
			hp.Goods[1] = 2;
			m.Turn = 5;
			typeof(AtGame).GetMethod("OnExiting", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Game, new object[] { Game, new ExitingEventArgs() });
			Assert.True(File.Exists(MainMenu.SavePath));

			MainMenu mm = GameHost.ToMainMenu();
			mm.BuildMenu();
			GameHost.ClickMenuItem(Game.GetText("MainMenuContinue"));

			Assert.IsType<GameControlMode>(Game.CurrentControlMode);
			Match loaded = Game.match;
			Assert.NotSame(m, loaded);
			Assert.Equal(5, loaded.Turn);
			Assert.Equal(hp.ShipX, loaded.single_human_player.ShipX);
			Assert.Equal(77, loaded.single_human_player.Money);
			Assert.Equal(2, loaded.single_human_player.Goods[1]);
			Assert.IsType<WealthWinnningCondition>(loaded.WinCondition);
			Assert.Equal(MainMenu.TrialTurnCount, loaded.TrialTurns);
			Assert.False(File.Exists(MainMenu.SavePath));
			GameHost.CloseMessages();
			Assert.Same(loaded.single_human_player, loaded.GetCurrentPlayer());
		}

		[Fact]
		public void AMatchWrittenAndReadBackKeepsItsMapPortsAndPlayers()
		{
			Match m = GameHost.StartMatch(GameHost.MapIndex("Quick Fortune"));
			MemoryStream ms = new MemoryStream();
			m.WriteTo(new BinaryWriter(ms));
			ms.Position = 0;
			Match copy = new Match();
			copy.Game = Game;
			Game.match = copy;

			copy.ReadFrom(new BinaryReader(ms));

			Assert.Equal(ms.Length, ms.Position);
			Assert.Equal(m.Map.Width, copy.Map.Width);
			Assert.Equal(m.Map.Islands.Select(i => i.Name + i.X + i.Y), copy.Map.Islands.Select(i => i.Name + i.X + i.Y));
			Assert.Equal(m.Map.Ports.Select(p => p.Name + p.X + p.Y + p.UpgradeAttack + p.ArtefactInPort + string.Join(",", p.StaticGoodsPrices)),
				copy.Map.Ports.Select(p => p.Name + p.X + p.Y + p.UpgradeAttack + p.ArtefactInPort + string.Join(",", p.StaticGoodsPrices)));
			Assert.Equal(m.TileAttributes.Cast<TileAttribute>().Select(t => t.Flags), copy.TileAttributes.Cast<TileAttribute>().Select(t => t.Flags));
			foreach (Player p in new ValidPlayers(m.Players))
			{
				Player q = copy.Players[p.Id];
				Assert.Equal(p.GetType(), q.GetType());
				Assert.Equal(p.Name + p.ShipX + p.ShipY + p.Money + p.Speed + p.Cargo, q.Name + q.ShipX + q.ShipY + q.Money + q.Speed + q.Cargo);
				Assert.Equal(p.Attacks.Select(a => a.card.Name + a.level), q.Attacks.Select(a => a.card.Name + a.level));
			}
			Assert.Equal(m.Players.Count, copy.Players.Count);
		}
	}
}
