/*
 * Implements a quest to kill one target, identified by player id, tied to a target port. The
 * target monster's name and display level are copied at creation, and the description uses those
 * copies. When the target dies, OnKill records the outcome. If the killer had accepted the quest,
 * it becomes Accomplished with a stored reward, and every other acceptor gets it in their failed
 * list. Otherwise it becomes Finished and all acceptors fail. The next Update turns Accomplished
 * into Finished and reports the winner.
 */
using System.IO;

namespace At
{
    public class FightQuest : Quest
    {
        uint TargetId;
        Port TargetPort;

        Player Winner;
        int WinnerReward;

        string TargetMonsterName;
        int TargetMonsterLevel;

        public override int ComputeQuestReward()
        {
            // Example: with a base of 100 and 50 per level, a level 3 quest pays 250.
            return Global.Settings.QuestMonsterRewardBase + Level * Global.Settings.QuestMonsterRewardPerLevel;
        }

        public FightQuest(Match m, int level, Port target_port, int turns_to_accept, int turns_to_finish, uint target_id)
            : base(m, level, turns_to_accept, turns_to_finish)
        {
            TargetId = target_id;
            // The id must resolve to a Monster, because its name and display level are read right
            // below.
            Monster target = Match.GetPlayerById(TargetId) as Monster;

            TargetPort = target_port;
            Winner = null;
            WinnerReward = 0;

            TargetMonsterName = target.Name;
            TargetMonsterLevel = target.DisplayLevel;
        }

        public FightQuest()
        {
        }

        public override void WriteTo(BinaryWriter w)
        {
            base.WriteTo(w);
            w.Write(TargetId);
            w.Write(Match.Map.Ports.IndexOf(TargetPort));
            // uint.MaxValue is written when there is no winner; ReadFrom passes the stored value
            // straight back to GetPlayerById.
            w.Write(Winner != null ? Winner.Id : uint.MaxValue);
            w.Write(WinnerReward);
            w.Write(TargetMonsterName);
            w.Write(TargetMonsterLevel);
        }

        public override void ReadFrom(BinaryReader r)
        {
            base.ReadFrom(r);
            TargetId = r.ReadUInt32();
            TargetPort = Match.Map.Ports[r.ReadInt32()];
            Winner = Match.GetPlayerById(r.ReadUInt32());
            WinnerReward = r.ReadInt32();
            TargetMonsterName = r.ReadString();
            TargetMonsterLevel = r.ReadInt32();
        }

        public override string GetDestination()
        {
            return TargetPort.Name;
        }

        public override string GetTypeTextId()
        {
            return "QuestFight";
        }

        public override string GetDescription()
        {
            return string.Format(Match.Game.GetText("QuestFightDesc"), TargetMonsterName, TargetMonsterLevel, TargetPort.Name);
        }
        
        public override void OnKill(Player winner, Player looser)
        {
            // Kills of any other player are ignored.
            if (looser.Id == TargetId)
            {
                var qpwinner = Accepted.Find(q => q.PlayerId == winner.Id);
                if (qpwinner != null)
                {
                    Winner = winner;
                    // The reward is fixed at kill time, so the value sent later does not depend on
                    // the level at that point.
                    WinnerReward = ComputeQuestReward();
                    CurState = State.Accomplished;

                    foreach (var qp in Accepted)
                    {
                        if (qp.PlayerId != Winner.Id)
                        {
                            var hp = Match.GetPlayerById(qp.PlayerId) as HumanPlayer;
                            // Every acceptor is expected to resolve to a HumanPlayer, since the
                            // cast result is used without a check.
                            hp.FailedQuests.Add(this);
                        }
                    }
                }
                else
                {
                    Winner = null;
                    WinnerReward = 0;
                    // The target died by the hand of someone who had not accepted the quest, so
                    // the quest ends with no winner.
                    CurState = State.Finished;

                    foreach (var qp in Accepted)
                    {
                        var hp = Match.GetPlayerById(qp.PlayerId) as HumanPlayer;
                        hp.FailedQuests.Add(this);
                    }
                }
            }
        }

        public virtual void RewardWinner()
        {
            // Needs Winner to have been set by a qualifying OnKill.
            Winner.Money += WinnerReward;
        }

        public override void Update()
        {
            base.Update();

            if (CurState == State.Accomplished)
            {
                // This is the second step of the finish. OnKill only marks the quest Accomplished;
                // this branch runs once, reports the winner and signals the command with the
                // stored reward.
                CurState = State.Finished;

                Match.WinCondition.QuestFinished(Match.GetPlayerById(Winner.Id), null);

                Match.SignalCommand(new CommandFightQuestFinished(
                    Winner.Id, TargetPort.X, TargetPort.Y,
                    WinnerReward));
            }
        }
    }
}
