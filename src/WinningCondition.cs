/*
 * Decides how a match is won. A base class has virtual hooks that report no winner, no failure and
 * an empty start message, and subclasses implement the final-monster, all-ports, all-monsters,
 * quests, wealth and money goals. Each subclass keeps a WinnerId that stays uint.MaxValue until
 * its test passes, and most of them stop re-testing once it is set. Update, PlayerKill and
 * QuestFinished feed progress in; GetWinnerId and Failed read results out; WriteTo and ReadFrom
 * save and restore any progress a goal keeps. The ports, monsters and quests goals throw unless
 * the match has a single human player.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace At
{
	public class WinningCondition
	{
		/// <summary>
		/// The match whose state every hook inspects.
		/// </summary>
		protected Match Match;
		public bool IsTutorial;

		public WinningCondition(Match m)
		{
			IsTutorial = false;
			Match = m;
		}
		public virtual void Update()
		{
		}

		/// <summary>
		/// uint.MaxValue is the no-winner value, and every subclass also starts from it.
		/// </summary>
		public virtual uint GetWinnerId() {
			return uint.MaxValue;
		}

		public virtual void PlayerKill(Player winner, Player looser) {
		}

		public virtual void QuestFinished(Player p, Quest q) {
		}

		public virtual string GetGameStartMessageText() {
			return "";
		}

		public virtual bool Failed() {
			return false;
		}

		// the goal's progress, saved with the match
		public virtual void WriteTo(BinaryWriter w) {
		}

		/// <summary>
		/// Must read exactly what WriteTo wrote, in the same order, or every later value in the
		/// stream is read from the wrong position.
		/// </summary>
		public virtual void ReadFrom(BinaryReader r) {
		}
	}

	public class FinalMonsterWinningCondition : WinningCondition
	{
		uint WinnerId;
		public FinalMonsterWinningCondition(Match m) : base(m)
		{
			WinnerId = uint.MaxValue;
		}

		public override void Update()
		{
		}

		public override uint GetWinnerId() {
			return WinnerId;
		}

		/// <summary>
		/// The loser counts as the final monster only by standing on FinalMonsterPosition. The
		/// killer's Id is recorded, and a later kill on that tile overwrites it.
		/// </summary>
		public override void PlayerKill(Player winner, Player looser) {
			if(Match.FinalMonsterPosition != null && looser.ShipX == Match.FinalMonsterPosition.x && looser.ShipY == Match.FinalMonsterPosition.y) {
				WinnerId = winner.Id;
			}
		}

		public override string GetGameStartMessageText() {
			return Match.Game.GetText("WinConditionFinalMonster");
		}
	}

	public class VisitAllPortsWinningCondition : WinningCondition
	{
		uint WinnerId;
		Dictionary<Port, bool> PortVisited;
		public VisitAllPortsWinningCondition(Match m) : base(m)
		{
		// Progress is tracked only for the single human, so a match without one is rejected.
		if(m.single_human_player == null) {
			throw new System.InvalidProgramException();
		}
			WinnerId = uint.MaxValue;
			PortVisited = new Dictionary<Port,bool>();
			// Every port starts unvisited, keyed by the Port object itself.
			foreach(Port p in m.Map.Ports) {
				PortVisited[p] = false;
			}
		}

		public override void Update()
		{
			if(WinnerId != uint.MaxValue) {
				return;
			}
			// A port is marked only while the current human player is the single human and the
			// match is in the PlayerInPort state. With three ports, for example, the win is set on
			// the update that marks the third.
			if(Match.GetCurrentHumanPlayer() == Match.single_human_player && Match.state == Match.State.PlayerInPort) {
				PortVisited[Match.single_human_player.CurrentPort] = true;
				if(PortVisited.All(kp => kp.Value)) {
					WinnerId = Match.single_human_player.Id;
				}
			}
		}

		public override uint GetWinnerId() {
			return WinnerId;
		}

		public override string GetGameStartMessageText() {
			return Match.Game.GetText("WinConditionExplore");
		}

		/// <summary>
		/// Writes one bool per port in Map.Ports order; ReadFrom depends on the same order and the
		/// same port count.
		/// </summary>
		public override void WriteTo(BinaryWriter w) {
			foreach(Port p in Match.Map.Ports) {
				w.Write(PortVisited[p]);
			}
		}

		public override void ReadFrom(BinaryReader r) {
			foreach(Port p in Match.Map.Ports) {
				PortVisited[p] = r.ReadBoolean();
			}
		}
	}

	public class KillAllMonstersWinningCondition : WinningCondition
	{
		uint WinnerId;
		public KillAllMonstersWinningCondition(Match m) : base(m)
		{
			if(m.single_human_player == null) {
				throw new System.InvalidProgramException();
			}
			WinnerId = uint.MaxValue;
		}

		public override void Update()
		{
			if(WinnerId != uint.MaxValue) {
				return;
			}
			// The win is set as soon as no entry in Match.Players is a Monster, which also covers
			// a match that never had any.
			if(Match.Players.Count(kvp => kvp.Value is Monster) == 0) {
				WinnerId = Match.single_human_player.Id;
			}
		}

		public override uint GetWinnerId() {
			return WinnerId;
		}

		public override string GetGameStartMessageText() {
			return Match.Game.GetText("WinConditionKillAllMonsters");
		}
	}

	public class FinishQuestsWinningCondition : WinningCondition
	{
		uint WinnerId;
		int TargetQuestCount, QuestsFinished;
		bool AllQuestsFailed;
		public FinishQuestsWinningCondition(Match m, int quest_count) : base(m)
		{
			if(m.single_human_player == null) {
				throw new System.InvalidProgramException();
			}
			WinnerId = uint.MaxValue;
			TargetQuestCount = quest_count;
			QuestsFinished = 0;
			AllQuestsFailed = false;
		}
		public override bool Failed() {
			return AllQuestsFailed;
		}
		/// <summary>
		/// Only the single human's finished quests count toward the target.
		/// </summary>
		public override void QuestFinished(Player p, Quest q) {
			if(p == Match.single_human_player) {
				QuestsFinished ++;
			}
		}

		public override void Update()
		{
			if(AllQuestsFailed) {
				return;
			}
			if(WinnerId != uint.MaxValue) {
				return;
			}
			// This check runs before the failure check, so if the target is reached on the same
			// update that TotalQuests hits 0, both WinnerId and AllQuestsFailed end up set.
			if(QuestsFinished >= TargetQuestCount) {
				WinnerId = Match.single_human_player.Id;
			}
			// Once Match.TotalQuests is 0 the goal is marked failed, and every later Update
			// returns at once.
			if(Match.TotalQuests == 0) {
				AllQuestsFailed = true;
			}
		}

		public override uint GetWinnerId() {
			return WinnerId;
		}

		public override string GetGameStartMessageText() {
			return Match.Game.GetText("WinConditionFinishQuests");
		}

		/// <summary>
		/// Saves only the counters: the target comes from the constructor, and Update sets WinnerId
		/// again if QuestsFinished already meets it.
		/// </summary>
		public override void WriteTo(BinaryWriter w) {
			w.Write(QuestsFinished);
			w.Write(AllQuestsFailed);
		}

		public override void ReadFrom(BinaryReader r) {
			QuestsFinished = r.ReadInt32();
			AllQuestsFailed = r.ReadBoolean();
		}
	}

	public class WealthWinnningCondition : WinningCondition
	{
		protected int TargetWealth;
		uint WinnerId;

		public WealthWinnningCondition(Match m, int wealth) : base(m)
		{
			TargetWealth = wealth;
			WinnerId = uint.MaxValue;
		}

		public override void Update()
		{
			if(WinnerId == uint.MaxValue) {
				HumanPlayer winner = null;
				int max_wealth = 0;
				int check_wealth;
				// Picks the strictly richest valid human. On a tie the first one found is kept,
				// and wealth of 0 or less never wins. With a target of 1000, wealths of 800 and
				// 1200 make the second player the winner, while 800 and 900 give no winner yet.
				foreach(HumanPlayer hp in new ValidHumanPlayers(Match)) {
					check_wealth = ComputeWealth(hp);
					if(check_wealth > max_wealth) {
						max_wealth = check_wealth;
						winner = hp;
					}
				}
				if(winner != null && max_wealth >= TargetWealth) {
					WinnerId = winner.Id;
				}
			}
		}

		public override uint GetWinnerId() {
			return WinnerId;
		}

		/// <summary>
		/// Cash plus the value of upgrades bought and goods held; under a money goal, only cash
		/// counts.
		/// </summary>
		public static int ComputeWealth(HumanPlayer hp) {
			int wealth = hp.Money;
			if(hp.match.WinCondition is MoneyWinnningCondition) {
				return wealth;
			}
			for(AttackType t = AttackType.STONE; t != AttackType.COUNT; t ++) {
				Attack attack = hp.GetAttackByType(t);
				// Attack levels start at 1, so the prices for levels 1 up to level-1 are added; a
				// level-3 attack adds GetAttackPrice(1) and GetAttackPrice(2).
				for(int i = 1; i < attack.level; i ++) {
					wealth += hp.GetAttackPrice(i);
				}
			}
			// Speed and cargo count only upgrades above the starting values in Global.Settings; a
			// starting speed of 2 and a current speed of 4 add GetSpeedPrice(2) and
			// GetSpeedPrice(3).
			for(int i = Global.Settings.PlayerSpeed; i < hp.Speed; i ++) {
				wealth += hp.GetSpeedPrice(i);
			}
			for(int i = Global.Settings.PlayerCargo; i < hp.Cargo; i ++) {
				wealth += hp.GetCargoPrice(i);
			}
			for(int i = 0; i < 3; i ++) {
				wealth += hp.GoodsPriceSum[i];
			}
			return wealth;
		}

		public override string GetGameStartMessageText() {
			return string.Format(Match.Game.GetText("WinConditionWealth"), TargetWealth);
		}
	}

	public class MoneyWinnningCondition : WinningCondition
	{
		protected int TargetTurns;
		uint WinnerId;

		public MoneyWinnningCondition(Match m, int turns) : base(m)
		{
			TargetTurns = turns;
			WinnerId = uint.MaxValue;
		}

		public override void Update()
		{
			// Decided on the first update after Turn exceeds TargetTurns. Because the test is >=,
			// a later player with equal money replaces an earlier one. With no valid humans,
			// WinnerId stays uint.MaxValue and the check repeats on the next update.
			if(Match.Turn > TargetTurns && WinnerId == uint.MaxValue) {
				int max = 0;
				uint winner = uint.MaxValue;
				foreach(HumanPlayer hp in new ValidHumanPlayers(Match)) {
					if(hp.Money >= max) {
						max = hp.Money;
						winner = hp.Id;
					}
				}
				WinnerId = winner;
			}
		}

		public override uint GetWinnerId() {
			return WinnerId;
		}

		public override string GetGameStartMessageText() {
			return string.Format(Match.Game.GetText("WinConditionMoney"), TargetTurns);
		}
	}
}
