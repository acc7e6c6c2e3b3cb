/*
 * Builds the main menu and turns its choices into matches: a new game on a listed or generated
 * map, a hosted network game, the tutorial, or a continued saved match. BuildMenu keeps the map
 * and difficulty selectors, whose indices flow into StartGame and then SetupMatch, which creates
 * the players and spawns the map's content through match commands. The chosen map index and
 * difficulty are stored on the match, so SaveMatch can write them and OnContinue can read them
 * back in the same order. Every path puts the new match in game.match before switching the control
 * mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;

namespace At
{
	public class MainMenu : BaseMenu
	{
		/// <summary>
		/// Turns allowed in trial mode; set on new matches in SetupMatch and set again on a
		/// continued match in OnContinue.
		/// </summary>
		public const int TrialTurnCount = 30;
		public const string TutorialMapName = "Tutorial";

		/// <summary>
		/// Kept between BuildMenu calls so a rebuilt menu starts on the same selections.
		/// </summary>
		MenuItemWithEnum map_item;
		MenuItemWithEnum diff_item;

		public MainMenu(AtGame g) : base(g, "MainMenu")
		{
		}

		public override string GetMusicName()
		{
			return "MainMenu";
		}

		public override string GetTitle()
		{
			if (String.IsNullOrEmpty(cur_menu.OverrideMenuTitle))
				return game.GetText("MainMenu");
			return cur_menu.OverrideMenuTitle;
		}

		// The maps of the new-game menu: the maps file's maps but the tutorial, then the generated sizes.
		public List<MapTemplate> GameMaps
		{
			// A new filtered list is built on each read, so indices stay valid only while the maps
			// file's list is unchanged.
			get { return game.map_templates.Map.Where(t => t.Name != TutorialMapName).ToList(); }
		}

		public override void BuildMenu()
		{
			// Two parallel lists: the value of each entry and its shown text. Listed maps show
			// their own name, while generated sizes show a localized text.
			List<string> maps = new List<string>();
			List<string> map_texts = new List<string>();
			foreach (MapTemplate t in GameMaps)
			{
				maps.Add(t.Name);
				map_texts.Add(t.Name);
			}
			foreach (string size in Map.Sizes)
			{
				maps.Add(size);
				map_texts.Add(game.GetText("MapGenerated" + size));
			}
			List<string> diffs = new List<string>(Map.Difficulties);
			List<string> diff_texts = diffs.Select(d => game.GetText("Difficulty" + d)).ToList();

			Menu new_game_menu = new Menu();
			// On the first build the selectors start at index 0; on a rebuild they keep their
			// previous index.
			map_item = new MenuItemWithEnum("map", game.GetText("MainMenuMap"), maps, map_texts, map_item != null ? map_item.cur_index : 0);
			diff_item = new MenuItemWithEnum("diff", game.GetText("MainMenuDifficulty"), diffs, diff_texts, diff_item != null ? diff_item.cur_index : 0);
			new_game_menu += map_item;
			new_game_menu += diff_item;
			new_game_menu += new MenuItem(game.GetText("MainMenuStart"), OnStartGame);
			new_game_menu += new MenuItem(game.GetText("MainMenuNetworkGame"), OnNetworkGame);
			// Any change in the new-game menu refreshes the finished flag. The direct call that
			// follows sets the flag before the menu is first shown, and it can only run once both
			// selectors exist.
			new_game_menu.Eval += (id) => UpdateFlags();
			UpdateFlags();

			Menu m_menu = new Menu();
			// The Continue entry appears only while a save file exists. OnContinue deletes that
			// file and then rebuilds this menu, so the entry is gone afterwards.
			if (File.Exists(SavePath))
				m_menu += new MenuItem(game.GetText("MainMenuContinue"), OnContinue);
			m_menu += new MenuItem(game.GetText("MainMenuNewGame"), new_game_menu);
			m_menu += new MenuItem(game.GetText("MainMenuTutorial"), OnTutorial);
			m_menu += new MenuItem(game.GetText("HelpHowToPlay"), new MenuScreen(game, "Explore", "Trading", "Fighting", "Quests"));
			m_menu += new MenuItem(game.GetText("HelpSettings"), GameMenu.CreateSettingsMenu(game));
			m_menu += new MenuItem(game.GetText("MainMenuCredits"), new ScrollingScreen(game, "Credits", 30, "CreditsThanks"));
			m_menu += new MenuItem(game.GetText("MainMenuQuit"), OnMenuExit);
			root_menu = cur_menu = m_menu;
		}

		// The map entry carries a flag when the chosen map is finished at the chosen difficulty.
		void UpdateFlags()
		{
			// The key is the pair of selector indices, not a map name. Generated sizes therefore
			// count by their position after the listed maps.
			map_item.flag = game.CurrentSettings.IsMapFinished(map_item.cur_index, diff_item.cur_index);
		}

		// Back in the main menu, a network session of the match before ends.
		public override void Enter(GameTime gameTime)
		{
			base.Enter(gameTime);
			// The session is disposed here but game.ns is not cleared.
			if (game.ns != null)
				game.ns.Dispose();
		}

		public override void OnMenuExit()
		{
			game.Exit();
		}

		public void OnStartGame()
		{
			// StartGame puts the match in game.match, which the game control mode then runs.
			StartGame(map_item.cur_index, diff_item.cur_index);
			game.SwitchControlMode("GameControlMode");
		}

		// Hosts the chosen map on a session of this machine; every command then travels through the session.
		public void OnNetworkGame()
		{
			StartGame(map_item.cur_index, diff_item.cur_index);
			// A system-link session with room for 1 local gamer and 8 gamers in all.
			game.GetGameControlMode().SetupNetworkGame(NetworkSession.Create(NetworkSessionType.SystemLink, 1, 8));
			game.SwitchControlMode("GameControlMode");
		}

		public static string SavePath
		{
			// DoNotVerify returns the path even when the folder does not exist yet, which is why
			// SaveMatch creates the directory first.
			get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "AncientTrader", "SavedMatch.bin"); }
		}

		// Written when the program is closed during a match.
		public void SaveMatch()
		{
			// The header here must match the order in which OnContinue reads it: template name,
			// tutorial flag, map index, difficulty, then the match and its win condition.
			Match match = game.match;
			Directory.CreateDirectory(Path.GetDirectoryName(SavePath));
			using (BinaryWriter w = new BinaryWriter(File.Create(SavePath)))
			{
				// The tutorial is found by name. A listed map is found by its index. A generated
				// size has an index at or past GameMaps.Count, so it gets no template and an empty
				// name is written.
				MapTemplate t = match.WinCondition.IsTutorial ? game.map_templates.Map.First(m => m.Name == TutorialMapName) : (match.WinSetMap >= 0 && match.WinSetMap < GameMaps.Count ? GameMaps[match.WinSetMap] : null);
				w.Write(t != null ? t.Name : "");
				w.Write(match.WinCondition.IsTutorial);
				w.Write(match.WinSetMap);
				w.Write(match.WinSetDiff);
				match.WriteTo(w);
				match.WinCondition.WriteTo(w);
			}
		}

		// Continues the saved match where it was left.
		public void OnContinue()
		{
			// The match is placed in game.match before reading, so anything reached during
			// ReadFrom through the game sees the new match.
			Match match = new Match();
			match.Game = game;
			game.match = match;
			using BinaryReader r = new BinaryReader(File.OpenRead(SavePath));
			string template = r.ReadString();
			bool tutorial = r.ReadBoolean();
			match.WinSetMap = r.ReadInt32();
			match.WinSetDiff = r.ReadInt32();
			match.ReadFrom(r);
			// The AI tables are not saved; they are rebuilt here from the loaded ports.
			match.Map.ComputeStaticMapData(match);
			foreach (Player p in new ValidPlayers(match.Players))
			{
				// The first human player found becomes the single human player. Any further human
				// player is skipped by both branches.
				if (Match.IsHumanPlayer(p) && match.single_human_player == null)
					match.single_human_player = p as HumanPlayer;
				else if (p is ComputerPlayer)
					p.TurnStarted(); // a computer captain's plans for the turn are not saved
			}
			// An empty name matches no template, so for a generated map no win condition is
			// created here.
			MapTemplate t = game.map_templates.Map.FirstOrDefault(m => m.Name == template);
			if (t != null)
				match.WinCondition = CreateWinCondition(match, t);
			match.WinCondition.IsTutorial = tutorial;
			match.WinCondition.ReadFrom(r);
			foreach (HumanPlayer hp in new ValidHumanPlayers(match))
				hp.UpdateShipLevel(); // the ship's worth is not saved
			// The reader is closed before the file is deleted, which is why an explicit Close
			// comes before the using declaration's own disposal. Deleting the file means a save
			// can be continued only once.
			r.Close();
			File.Delete(SavePath);
			// Trial turns are reset to the full count rather than restored from the save.
			if (AtGame.IsTrialMode())
				match.TrialTurns = TrialTurnCount;
			match.single_human_player.TurnStartMsgDisplayed = false; // the turn's message shows again and brings the view to the ship
			match.ChangeState(Match.State.PlayerControl);
			BuildMenu();
			game.SwitchControlMode("GameControlMode");
		}

		// The tutorial: its own map, a question whether to show the tutorial messages, and a screen before it.
		public void OnTutorial()
		{
			MapTemplate t = game.map_templates.Map.First(m => m.Name == TutorialMapName);
			// The tutorial always uses difficulty 0, and WinSetMap and WinSetDiff are left at
			// their defaults.
			Match match = SetupMatch(Map.FromTemplate(game, t), 0);
			match.WinCondition = CreateWinCondition(match, t);
			match.WinCondition.IsTutorial = true;
			match.QuestionTutorialMessages = true;
			ShowScreen ss = game.GetControlMode("ShowScreen") as ShowScreen;
			// The Tutorial screen is shown first. From it the player goes on to the game or back
			// to this menu.
			ss.Screen = "Tutorial";
			ss.NextControlMode = "GameControlMode";
			ss.PrevControlMode = "MainMenu";
			game.SwitchControlMode("ShowScreen");
		}

		// Sets up a match on the map of the new-game menu's index (the maps file's maps, then the generated sizes).
		public Match StartGame(int map_index, int difficulty)
		{
			List<MapTemplate> templates = GameMaps;
			Match match;
			// Indices below the template count pick a listed map; the rest pick a size. For
			// example, with 3 listed maps, index 4 gives size 4 - 3 = 1, which is "Medium".
			if (map_index < templates.Count)
			{
				match = SetupMatch(Map.FromTemplate(game, templates[map_index]), difficulty);
				match.WinCondition = CreateWinCondition(match, templates[map_index]);
			}
			else
			{
				int size = map_index - templates.Count;
				// The seed comes from the clock, so each generated map differs. No win condition
				// is set on this branch.
				match = SetupMatch(Map.Generate(game, difficulty, size, (int)DateTime.Now.Ticks), difficulty);
			}
			match.WinSetMap = map_index;
			match.WinSetDiff = difficulty;
			return match;
		}

		public static WinningCondition CreateWinCondition(Match m, MapTemplate t)
		{
			// The goal string picks the win condition, and only quests, wealth and money use
			// GoalValue. Any other or empty goal falls back to the final-monster condition.
			switch (t.Goal)
			{
				case "VisitAllPorts": return new VisitAllPortsWinningCondition(m);
				case "KillAllMonsters": return new KillAllMonstersWinningCondition(m);
				case "FinishQuests": return new FinishQuestsWinningCondition(m, t.GoalValue);
				case "Wealth": return new WealthWinnningCondition(m, t.GoalValue);
				case "Money": return new MoneyWinnningCondition(m, t.GoalValue);
				default: return new FinalMonsterWinningCondition(m);
			}
		}

		void SetAttacks(Player p)
		{
			// Every player, human or computer, starts with the same three attacks, with levels
			// taken from the settings.
			p.AddAttack(Global.Settings.PlayerAttack0, game.CardDefinitionsByName["Stone"]);
			p.AddAttack(Global.Settings.PlayerAttack1, game.CardDefinitionsByName["Paper"]);
			p.AddAttack(Global.Settings.PlayerAttack2, game.CardDefinitionsByName["Scissors"]);
		}

		MapStartPosition StartPosition(Match match, Map map, int i)
		{
			// Generated maps have no start positions, so every player on them gets a tile found by
			// FindFreePosition with the match's random generator.
			if (i < map.StartPositions.Count)
				return map.StartPositions[i];
			MapStartPosition sp = new MapStartPosition();
			match.FindFreePosition(out sp.X, out sp.Y, match.Rnd, 30, (x, y, f) => f == TileAttributeFlags.Nothing, p => p is HumanPlayer);
			return sp;
		}

		// The match on a map: the human player, the computer players, the map's monsters, pickups and quests.
		public Match SetupMatch(Map map, int difficulty)
		{
			Match match = new Match();
			match.Game = game;
			game.match = match;
			// A template's seed makes the match random sequence repeatable. A seed of 0 means use
			// the clock instead.
			match.Rnd = new Random(map.RandomSeed != 0 ? map.RandomSeed : (int)DateTime.Now.Ticks);
			match.MapInit(game, map);

			HumanPlayer human = new HumanPlayer();
			// The human player always takes start index 0 and computer player i takes index i + 1.
			MapStartPosition sp = StartPosition(match, map, 0);
			human.Set(sp.X, sp.Y, Player.GetSignedInPlayerName(PlayerIndex.One), "avatar_01", "player_ship_0");
			human.MapIconMask = "player_ship_mask";
			human.MapIconMaskColor = Global.Settings.HumanPlayerColor0;
			SetAttacks(human);
			match.AddPlayer(human);

			for (int i = 0; i < map.AiInit.Count; i++)
			{
				sp = StartPosition(match, map, i + 1);
				// Asset names follow the player index. For i = 0 this gives "AiName0", "avatar_02"
				// and "player_ship_1".
				ComputerPlayer cp = new ComputerPlayer(sp.X, sp.Y, game.GetText("AiName" + i), "avatar_0" + (i + 2), "player_ship_" + (i + 1));
				cp.BigIcon = "player_ship_" + (i + 1) + "_big";
				cp.MapIconMask = "player_ship_mask";
				cp.MapIconMaskColor = ComputerPlayer.GetColor(i);
				// Generated maps use their own AI money setting and listed maps use the player
				// money setting, either one scaled by the player's multiplier. For example, 1000 ×
				// 1.5 = 1500, with the fraction truncated by the int cast.
				cp.Money = (int)((map.Template == null ? map.GeneratedAiMoney : Global.Settings.PlayerMoney) * map.AiInit[i].MoneyMultiplier);
				SetAttacks(cp);
				match.AddPlayer(cp);
			}

			if (AtGame.IsTrialMode())
				match.TrialTurns = TrialTurnCount;
			// Players are all added before PlayerInit, and map content is spawned only after that.
			match.PlayerInit(true);
			SpawnMapContent(match, map);
			return match;
		}

		void Spawn(Match match, Net.Command cmd)
		{
			// Each command is flushed at once, so the spawns are handled one at a time, in the
			// order SpawnMapContent issues them.
			match.SignalCommand(cmd);
			match.FlushLocalCommands();
		}

		void SpawnMapContent(Match match, Map map)
		{
			MapTemplate t = map.Template;
			// A generated map has no template and only gets its count of generated monsters. It
			// gets no pickups and no quests.
			if (t == null)
			{
				for (int i = 0; i < map.GeneratedMonsters; i++)
				{
					Monster m = map.AddMonster();
					m.match = match;
					Spawn(match, new CommandSpawnMonster(m));
				}
				return;
			}
			foreach (MapTemplateWanderMonster wm in t.WanderMonsters)
			{
				Monster m = CreateMonster(wm.Name, wm.X, wm.Y, wm.Level);
				m.SetAI_Wander(wm.AttackRadius, wm.WanderTurns);
				Spawn(match, new CommandSpawnMonster(m));
			}
			foreach (MapTemplateGuardMonster gm in t.GuardMonsters)
			{
				Monster m = CreateMonster(gm.Name, gm.X, gm.Y, gm.Level);
				m.SetAI_Guard(gm.GuardX, gm.GuardY, gm.GuardRadius, gm.AttackRadius);
				Spawn(match, new CommandSpawnMonster(m));
			}
			foreach (MapTemplatePickup p in t.Pickups)
				Spawn(match, new CommandSpawnPickup(p.X, p.Y, p.Type));
			foreach (MapTemplateQuestFight q in t.FightQuests)
				Spawn(match, new CommandFightQuest(match, map.Ports.First(p => p.Name == q.TargetPort), q.Level));
			foreach (MapTemplateQuestExplore q in t.ExploreQuests)
				Spawn(match, new CommandExploreQuest(match, map.Ports.First(p => p.Name == q.TargetPort)));
		}

		Monster CreateMonster(string name, int x, int y, int level)
		{
			MonsterDef def = game.MonsterDefinitions.FirstOrDefault(d => d.Name == name);
			// An unknown monster name falls back to a monster made from the level alone, with
			// level passed as both bounds.
			return def != null ? game.CreateMonster(def, x, y, level) : game.CreateMonster(x, y, level, level);
		}
	}
}
