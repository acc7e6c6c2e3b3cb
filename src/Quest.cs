/*
 * Base class for quests. It holds the level, state, creation and expiry turns, the number of turns
 * each acceptor gets to finish, and the list of accepting players with the turn each accepted.
 * Update moves a quest from Free to Expired when its accept window passes, and from Expired to
 * Finished once nobody holds it; subclasses set Accomplished or Finished on success. Update also
 * drops acceptors whose own time ran out and adds the quest to their failed list. Subclass WriteTo
 * and ReadFrom call the base first, so base fields lead the stream.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;

namespace At
{
    public class Quest
    {
        public enum State : byte
        {
            Free,
            Expired,
            Accomplished,
            Finished,
        }

        public class PlayerQuest
        {
            public PlayerQuest()
            {
                // uint.MaxValue and -1 mark an entry that has not been filled in yet.
                PlayerId = uint.MaxValue;
                StartTurn = -1;
            }

            public uint PlayerId;
            public int StartTurn;
        }

        public int Level;

        protected Match Match;

        public State CurState;
        public int CreateTurn;
        public int ExpireTurn;
        public int TurnsToFinish;

        public List<PlayerQuest> Accepted;

        public virtual int ComputeQuestReward()
        {
            return 0;
        }

        public int AcceptByPlayer(HumanPlayer hp)
        {
            // Returns -1 when this player has already accepted the quest.
            if (Accepted.Count((pq) => pq.PlayerId == hp.Id) > 0)
                return -1;

            // Returns -2 when the player already holds two or more quests, so this method lets a
            // player reach at most two.
            if (hp.Quests.Count > 1)
                return -2;

            var pq = new PlayerQuest();
            pq.PlayerId = hp.Id;
            pq.StartTurn = Match.Turn;
            Accepted.Add(pq);

            hp.Quests.Add(this);

            return 0;
        }

        public virtual void Update()
        {
            if (CurState == State.Free)
            {
                // The comparison is strict. Example: with CreateTurn 10 and turns_to_accept 5, the
                // quest is still Free on turn 15 and becomes Expired on turn 16.
                if (Match.Turn > ExpireTurn)
                    CurState = State.Expired;
            }

            // This runs right after the expiry check, so a quest with no acceptors goes from Free
            // to Finished in a single Update.
            if (CurState == State.Expired)
            {
                if (Accepted.Count == 0)
                {
                    CurState = State.Finished;
                }
            }

            // Example: with StartTurn 20 and TurnsToFinish 8, the entry is removed on turn 29.
            // This runs after the state checks, so if it drops the last acceptor of an Expired
            // quest, the quest becomes Finished on the next Update.
            Accepted.RemoveAll((pq) =>
                {
                    if (Match.Turn > (pq.StartTurn + TurnsToFinish))
                    {
                        var hp = Match.GetPlayerById(pq.PlayerId) as HumanPlayer;
                        hp.FailedQuests.Add(this);

                        return true;
                    }
                    else
                        return false;
                });
        }

        public virtual string GetDescription()
        {
            return "";
        }

        public virtual string GetDestination()
        {
            return "";
        }

        public virtual string GetTypeTextId()
        {
            return "";
        }

        public Quest(Match m, int level, int turns_to_accept, int turns_to_finish)
        {
            Level = level;

            Match = m;
            CreateTurn = Match.Turn;
            ExpireTurn = CreateTurn + turns_to_accept;
            TurnsToFinish = turns_to_finish;
            Accepted = new List<PlayerQuest>();
        }

        public virtual void OnKill(Player winner, Player looser)
        {
        }

        public Quest()
        {
        }

        public virtual void WriteTo(BinaryWriter w)
        {
            w.Write(Level);
            w.Write((byte)CurState);
            w.Write(CreateTurn);
            w.Write(ExpireTurn);
            w.Write(TurnsToFinish);
            // The count comes before the entries so ReadFrom knows how many pairs to read.
            w.Write(Accepted.Count);
            foreach (PlayerQuest pq in Accepted)
            {
                w.Write(pq.PlayerId);
                w.Write(pq.StartTurn);
            }
        }

        public virtual void ReadFrom(BinaryReader r)
        {
            // Match is not part of the stream. It is taken from the global game instance, which
            // must already hold the match being loaded.
            Match = AtGame.Instance.match;
            Level = r.ReadInt32();
            CurState = (State)r.ReadByte();
            CreateTurn = r.ReadInt32();
            ExpireTurn = r.ReadInt32();
            TurnsToFinish = r.ReadInt32();
            Accepted = new List<PlayerQuest>();
            int count = r.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                PlayerQuest pq = new PlayerQuest();
                pq.PlayerId = r.ReadUInt32();
                pq.StartTurn = r.ReadInt32();
                Accepted.Add(pq);
            }
        }
    }
}
