/*
 * Drives the one running game through GameHost to check three things. A hosted network game runs a
 * move command that arrives as a session packet. A match saved when the program exits is resumed
 * from the main menu. A match written with WriteTo and read back with ReadFrom keeps its map,
 * ports, quests and players. Each test first goes to the main menu or starts a fresh match, and
 * leaves the game's current match or session changed.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;
using Xunit;

namespace At.Tests
{
	public class SessionTests
	{
		/// <summary>
		/// Every test works on the same game instance held by GameHost, so whatever state a test
		/// leaves behind stays on it.
		/// </summary>
		static AtGame Game { get { return GameHost.Game; } }

		[Fact]
		public void AHostedNetworkGamePlaysThroughTheSession()
		{
			GameHost.ToMainMenu();
			GameHost.ClickMenuItem(Game.GetText("MainMenuNewGame"));
			GameHost.ClickMenuItem(Game.GetText("MainMenuNetworkGame"));
			Assert.IsType<GameControlMode>(Game.CurrentControlMode);
			Assert.True(Game.NetIsOk);
			HumanPlayer hp = Game.match.single_human_player;
			// The local gamer's tag links the network session back to the match's human player.
			Assert.Same(hp, Game.ns.LocalGamers[0].Tag);
			GameHost.CloseMessages();
			hp.UpdateTargets();
			// Picks the last reachable tile whose attribute flags are Nothing, so the destination
			// has no special tile flags.
			MapPathPoint target = hp.PossibleTargetTiles.Last(p => Game.match.TileAttributes[p.x, p.y].Flags == TileAttributeFlags.Nothing);
			// Sets up the path that hp.CurrentPath holds when the command below is built from it.
			hp.CmdCursorMove(target.x, target.y);

			// A move as another gamer of the session sends it: the match decodes and runs it.
			PacketWriter pw = new PacketWriter();
			pw.Write((byte)Net.PacketType.PlayerCommands);
			// The sender id is one above the local gamer's, so the packet reads as coming from a
			// different gamer; the next value is the id of the player the command is for.
			pw.Write((byte)(Game.ns.LocalGamers[0].Id + 1));
			pw.Write(hp.Id);
			new Player.CommandStartMove(hp.CurrentPath, true).WriteTo(pw);
			pw.Write((byte)123);
			// Sent reliably and in order through the local gamer; the assertion below shows the
			// match decodes it and moves the ship.
			Game.ns.LocalGamers[0].SendData(pw, SendDataOptions.ReliableInOrder);

			// Play runs the game until the ship stands on the target, with a limit of 20, and
			// returns whether that happened.
			Assert.True(GameHost.Play(() => hp.ShipX == target.x && hp.ShipY == target.y, 20));
			GameHost.ToMainMenu();
			// Going back to the main menu ends the network session and clears Game.ns.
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
			// Calls the game's non-public OnExiting handler by reflection, as closing the program
			// would, and that writes the save file.
			typeof(AtGame).GetMethod("OnExiting", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Game, new object[] { Game, new ExitingEventArgs() });
			Assert.True(File.Exists(MainMenu.SavePath));

			MainMenu mm = GameHost.ToMainMenu();
			mm.BuildMenu();
			GameHost.ClickMenuItem(Game.GetText("MainMenuContinue"));

			Assert.IsType<GameControlMode>(Game.CurrentControlMode);
			Match loaded = Game.match;
			// Continue builds a new Match from the save rather than reusing the old object.
			Assert.NotSame(m, loaded);
			Assert.Equal(5, loaded.Turn);
			Assert.Equal(hp.ShipX, loaded.single_human_player.ShipX);
			Assert.Equal(77, loaded.single_human_player.Money);
			Assert.Equal(2, loaded.single_human_player.Goods[1]);
			Assert.IsType<WealthWinnningCondition>(loaded.WinCondition);
			Assert.Equal(MainMenu.TrialTurnCount, loaded.TrialTurns);
			// The save file is gone once it has been loaded.
			Assert.False(File.Exists(MainMenu.SavePath));
			GameHost.CloseMessages();
			// Once the start messages are closed, the human player is the current player.
			Assert.Same(loaded.single_human_player, loaded.GetCurrentPlayer());
		}

		[Fact]
		public void AMatchWrittenAndReadBackKeepsItsMapPortsAndPlayers()
		{
			Match m = GameHost.StartMatch(GameHost.MapIndex("Island Hopping"));
			HumanPlayer hp = m.single_human_player;
			Port port = m.Map.Ports.First(p => p.Quests.Count > 0);
			port.Quests[0].AcceptByPlayer(hp);
			hp.VisitedPorts.Add(port);
			hp.TileMovesInThisTurn = 2;
			MemoryStream ms = new MemoryStream();
			m.WriteTo(new BinaryWriter(ms));
			// Rewinds the stream so ReadFrom starts at the first written byte.
			ms.Position = 0;
			Match copy = new Match();
			copy.Game = Game;
			// The copy becomes the game's current match before reading, so code that reaches the
			// match through Game during ReadFrom finds the copy.
			Game.match = copy;

			copy.ReadFrom(new BinaryReader(ms));

			// Reading must use exactly the bytes that were written, with nothing left over.
			Assert.Equal(ms.Length, ms.Position);
			Assert.Equal(m.Map.Width, copy.Map.Width);
			Assert.Equal(m.Map.Islands.Select(i => i.Name + i.X + i.Y), copy.Map.Islands.Select(i => i.Name + i.X + i.Y));
			Assert.Equal(m.Map.Ports.Select(p => p.Name + p.X + p.Y + p.UpgradeAttack + p.ArtefactInPort + string.Join(",", p.StaticGoodsPrices)),
				copy.Map.Ports.Select(p => p.Name + p.X + p.Y + p.UpgradeAttack + p.ArtefactInPort + string.Join(",", p.StaticGoodsPrices)));
			Assert.Equal(m.TileAttributes.Cast<TileAttribute>().Select(t => t.Flags), copy.TileAttributes.Cast<TileAttribute>().Select(t => t.Flags));
			foreach (Player p in new ValidPlayers(m.Players))
			{
				// Players are indexed by Id, so each valid player is looked up at the same slot in
				// the copy.
				Player q = copy.Players[p.Id];
				Assert.Equal(p.GetType(), q.GetType());
				Assert.Equal(p.Name + p.ShipX + p.ShipY + p.Money + p.Speed + p.Cargo, q.Name + q.ShipX + q.ShipY + q.Money + q.Speed + q.Cargo);
				Assert.Equal(p.Attacks.Select(a => a.card.Name + a.level), q.Attacks.Select(a => a.card.Name + a.level));
			}
			Assert.Equal(m.Players.Count, copy.Players.Count);
			HumanPlayer chp = (HumanPlayer)copy.Players[hp.Id];
			Port cport = copy.Map.Ports[m.Map.Ports.IndexOf(port)];
			Assert.Equal(m.Map.Ports.Select(p => p.Quests.Count), copy.Map.Ports.Select(p => p.Quests.Count));
			Assert.Equal(port.Quests[0].GetDescription() + port.Quests[0].ExpireTurn, cport.Quests[0].GetDescription() + cport.Quests[0].ExpireTurn);
			Assert.Equal(hp.Id, cport.Quests[0].Accepted.Single().PlayerId);
			// Assert.Same checks that quests and visited ports come back as references to the
			// copy's own objects, not as equal duplicates.
			Assert.Same(cport.Quests[0], chp.Quests.Single());
			Assert.Same(cport, chp.VisitedPorts.Single());
			Assert.Equal(2, chp.TileMovesInThisTurn);
			Assert.Equal(m.PlayersInTurn.Select(p => p.Id), copy.PlayersInTurn.Select(p => p.Id));
			// Spawn caps and last spawn turns for pickups, monsters and quests must survive the
			// round trip.
			Assert.Equal(new[] { m.PickupMaxCount, m.MonsterMaxCount, m.QuestMaxCount, m.TurnLastPickupSpawned, m.TurnLastMonsterSpawned, m.TurnLastQuestSpawned },
				new[] { copy.PickupMaxCount, copy.MonsterMaxCount, copy.QuestMaxCount, copy.TurnLastPickupSpawned, copy.TurnLastMonsterSpawned, copy.TurnLastQuestSpawned });
		}
	}
}
