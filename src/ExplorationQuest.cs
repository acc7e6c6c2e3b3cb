/*
 * Implements a quest whose goal is to sail to a target port. The quest level comes from the
 * Manhattan distance between the port that offers it and the target port, and that level sets the
 * accept window, the finish window and the money reward. Each Update first runs the base expiry
 * and timeout logic. It then checks whether any accepting player's ship stands on the target port;
 * if one does, it finishes the quest for that player, reports it to the match's win condition and
 * signals a finished command. The target port is saved as its index in the match map's port list.
 */
using System;
using System.Linq;
using System.IO;

namespace At
{
    public class ExplorationQuest : Quest
    {
        Port TargetPort;
        string DescTextId;

        /// <summary>
        /// Sums the absolute x and y offsets, so the result is zero only when the position is
        /// exactly the port's tile.
        /// </summary>
        public int GetDistanceToTargetPort(int x, int y)
        {
            return Math.Abs(TargetPort.X - x) + Math.Abs(TargetPort.Y - y);
        }

        /// <summary>
        /// The base constructor gets level 1 and zero turns; the body below replaces level, expiry
        /// turn and finish turns.
        /// </summary>
        public ExplorationQuest(Match m, Port target_port, Port quest_port)
            : base(m, 1, 0, 0)
        {
            TargetPort = target_port;
            // Example: if QuestExplorationLevelPerDistance were 10, a distance of 37 gives level 3
            // by integer division. The next two lines clamp the level to 1..6.
            Level = GetDistanceToTargetPort(quest_port.X, quest_port.Y) / Global.Settings.QuestExplorationLevelPerDistance;
            Level = Math.Min(Level, 6);
            Level = Math.Max(Level, 1);

            // A higher level shortens both windows. Each settings expression is truncated to int.
            int turnsAccept = (int)(Global.Settings.QuestExplorationTurnsToAccept - Level * Global.Settings.QuestExplorationTurnsToAcceptDecreasePerLevel);
            int turnsFinish= (int)(Global.Settings.QuestExplorationTurnsToFinish - Level * Global.Settings.QuestExplorationTurnsToFinishDecreasePerLevel);

            ExpireTurn = CreateTurn + turnsAccept;
            TurnsToFinish = turnsFinish;

            // Picks one of eight description text ids, with suffixes 0 to 7.
            DescTextId = "QuestExploreDesc" + m.Rnd.Next(8);
        }

        public ExplorationQuest()
        {
        }

        public override void WriteTo(BinaryWriter w)
        {
            base.WriteTo(w);
            // ReadFrom turns this index back into a port, so the map must list its ports in the
            // same order when loading.
            w.Write(Match.Map.Ports.IndexOf(TargetPort));
            w.Write(DescTextId);
        }

        public override void ReadFrom(BinaryReader r)
        {
            // base.ReadFrom must run first because it sets Match, and the port lookup below needs
            // it.
            base.ReadFrom(r);
            TargetPort = Match.Map.Ports[r.ReadInt32()];
            DescTextId = r.ReadString();
        }

        public override string GetTypeTextId()
        {
            return "QuestExplore";
        }

        public override string GetDestination()
        {
            return TargetPort.Name;
        }

        public override string GetDescription()
        {
            return string.Format(Match.Game.GetText(DescTextId), TargetPort.Name);
        }

        public override int ComputeQuestReward()
        {
            return Level * Global.Settings.QuestExplorationRewardPerLevel;
        }

        public override void Update()
        {
            base.Update();

            // won?
            Player winner = null;

            // Once the quest is Finished, the check is skipped, so the finish is not reported
            // again.
            if (CurState != State.Finished)
            {
                foreach (var qp in Accepted)
                {
                    var player = Match.GetPlayerById(qp.PlayerId);

                    // If several accepting players are on the port, the last one in Accepted
                    // becomes the winner.
                    if (GetDistanceToTargetPort(player.ShipX, player.ShipY) == 0)
                        winner = player;
                }
            }

            // finish?
            if (winner != null)
            {
                CurState = State.Finished;

                int reward = ComputeQuestReward();

                foreach (var qp in Accepted)
                {
                    var hp = Match.GetPlayerById(qp.PlayerId) as HumanPlayer;

                    if (hp == winner)
                    {
                        Match.WinCondition.QuestFinished(hp, null);

                        // Passes the target port's coordinates and the reward computed above.
                        Match.SignalCommand(new CommandExploreQuestFinished(
                            hp.Id, TargetPort.X, TargetPort.Y,
                            reward));
                    }
                }
            }
        }
    }
}
