/*
 * Holds one fight between an attacker and a victim: each side's remaining attacks and chosen
 * index, a State stamped with the match time it was entered, and copies of the attacks for
 * drawing. FightCompute turns the two chosen attacks into a winner. Fight applies a result by
 * recording both attacks and removing the loser's attack from its list, so both chosen indices
 * must be valid first. SetDrawAttacks copies the lists so that later removals leave the drawn ones
 * intact.
 */
using System;
using System.Collections.Generic;

namespace At
{
	public class Combat
	{
		public const double FIGHT_ANIMATION_CARD_MOVE = 0.8;   // time to teleport the card into a fight
		public const double FIGHT_ANIMATION_LENGTH = 2.0;      // length of the card teleport animation
		public const double FIGHT_ANIMATION_SHOW_LOOSER = 1.0; // time to wait after a fight to show the looser card on his side
		public const double FIGHT_ANIMATION_FADE_OFF = 1.0;    // time to fade the two cards out
		public const double WAIT_AFTER_FIGHT = 1.0;

		/// <summary>
		/// Same Random object as match.Rnd, so coin flips for tied fights draw from the match's
		/// generator.
		/// </summary>
		Random rnd;
		public State state;
		public double state_change_t;            // when did the state change?
		public Attack last_attacker_attack;   // to draw animation 
		public Attack last_victim_attack;     // to draw animation
		public double last_fight_start;            // when did the fight start?
		public double last_player_input_start;     // when did the attacker/victim start their input?
		public bool simultaneous_input;       // attack is chosen simulatouesly
		public bool attacker_input;           // whose input are we waiting for?
		/// <summary>
		/// Added to an attack's level when its type beats the opposing type; see GetBonus.
		/// </summary>
		private const int BONUS = 2;
		public Match match;
		public bool Silent;     // if true, the combat does not play the final sounds.
		public bool sounds_played;

		public Player attacker;
		public List<Attack> attacker_attacks_left;
		public int attacker_chosen_attack;
		public Player victim;
		public List<Attack> victim_attacks_left;
		public int victim_chosen_attack;

		public int draw_attacker_chosen_attack_index;
		public List<Attack> draw_attacker_attacks_left;
		public Attack draw_attacker_chosen_attack;
		public int draw_victim_chosen_attack_index;
		public List<Attack> draw_victim_attacks_left;
		public Attack draw_victim_chosen_attack;

		public FightResult last_fight_result;

		/// <summary>
		/// Sets state and stamps state_change_t with the current match time together, so time spent
		/// in the new state can be measured from that stamp.
		/// </summary>
		public void ChangeState(State s)
		{
			state = s;
			state_change_t = match.t;
		}

		/// <summary>
		/// Chosen indices start at -1, meaning no attack has been picked yet, and SetDrawAttacks
		/// treats that as no chosen attack. Sounds are silenced only when neither player is human.
		/// </summary>
		public Combat(Match m, Player attacker_player, Player victim_player)
		{
			this.match = m;
			this.state_change_t = match.t;
			this.state = State.PlayerInput;
			this.attacker = attacker_player;
			this.attacker_attacks_left = attacker.GetAttacks();
			this.attacker_chosen_attack = -1;
			this.victim = victim_player;
			this.victim_attacks_left = victim.GetAttacks();
			this.victim_chosen_attack = -1;
			this.rnd = match.Rnd;
			this.simultaneous_input = false;
			// With a working network both sides pick at once; otherwise attacker_input starts true
			// and the attacker is waited on first.
			if (m.Game.NetIsOk)
			{
				this.simultaneous_input = true;
			}
			attacker_input = true;
			this.last_attacker_attack = new Attack();
			this.last_victim_attack = new Attack();
			Silent = !Match.IsHumanPlayer(attacker_player) && !Match.IsHumanPlayer(victim_player);
            // A victim with this BigIcon turns sounds back on even between two non-human players,
            // and a human attacker gets AttackedFinalMonsterInThisTurn set.
            if (victim_player.BigIcon == "monster_9_big")
            {
                Silent = false;
                if (attacker_player is HumanPlayer)
                {
                    (attacker_player as HumanPlayer).AttackedFinalMonsterInThisTurn = true;
                }
            }
		}

        /// <summary>
        /// Returns BONUS only when a beats b in the cycle paper over stone, scissors over paper,
        /// stone over scissors; the losing type and equal types get 0. Example: PAPER against STONE
        /// gives 2, and STONE against PAPER gives 0.
        /// </summary>
        public static int GetBonus(AttackType a, AttackType b)
        {
            if ((a == AttackType.PAPER && b == AttackType.STONE) ||
                (a == AttackType.SCISSORS && b == AttackType.PAPER) ||
                (a == AttackType.STONE && b == AttackType.SCISSORS))
            {
                return BONUS;
            }
            return 0;
        }

		public void ClearDrawAttacks()
		{
			draw_attacker_chosen_attack_index = -1;
			draw_attacker_attacks_left = null;
			draw_attacker_chosen_attack = null;
			draw_victim_chosen_attack_index = -1;
			draw_victim_attacks_left = null;
			draw_victim_chosen_attack = null;
		}

		/// <summary>
		/// Copies each attack from its level and card, so Fight's removals leave the drawn lists
		/// intact. A negative chosen index leaves draw_*_chosen_attack as it was, which is null
		/// after ClearDrawAttacks.
		/// </summary>
		public void SetDrawAttacks()
		{
			draw_attacker_chosen_attack_index = attacker_chosen_attack;
            Log.Out("draw_attacker_chosen_attack_index = {0}\n", draw_attacker_chosen_attack_index);
			if (attacker_chosen_attack >= 0)
			{
				Attack a = attacker_attacks_left[attacker_chosen_attack];
				draw_attacker_chosen_attack = new Attack(a.level, a.card);
			}
			draw_attacker_attacks_left = new List<Attack>();
			foreach (Attack a in attacker_attacks_left)
			{
				draw_attacker_attacks_left.Add(new Attack(a.level, a.card));
			}

			draw_victim_chosen_attack_index = victim_chosen_attack;
            Log.Out("draw_victim_chosen_attack_index = {0}\n", draw_victim_chosen_attack_index);
			if (victim_chosen_attack >= 0)
			{
				Attack a = victim_attacks_left[victim_chosen_attack];
				draw_victim_chosen_attack = new Attack(a.level, a.card);
			}
			draw_victim_attacks_left = new List<Attack>();
			foreach (Attack a in victim_attacks_left)
			{
                Log.Out("draw_victim_attacks_left.Add : level={0}, type={1}\n", a.level, a.card.Type);
				draw_victim_attacks_left.Add(new Attack(a.level, a.card));
			}
		}

		public bool IsAttacker(Player p) { return p == attacker; }

		public List<Attack> GetPossibleAttacks(Player me)
		{
			return (me == attacker) ? (attacker_attacks_left) : (victim_attacks_left);
		}

		/// <summary>
		/// Swaps the winner to show a result from the other side; Draw, and any other value, give
		/// Draw.
		/// </summary>
		public static FightResult InvertFightResult(FightResult r)
		{
            switch (r)
            {
                case FightResult.AttackerWon: return FightResult.VictimWon;
                case FightResult.VictimWon: return FightResult.AttackerWon;
                case FightResult.Draw: return FightResult.Draw;
            }
            return Combat.FightResult.Draw;
		}

        /// <summary>
        /// Both chosen indices must be valid, and the bonus counts only for a level above 0.
        /// Example: attacker PAPER level 3 against victim STONE level 4 gives 3+2=5 against 4, so
        /// the attacker wins. Equal stats are settled by a coin flip, so Draw is never returned.
        /// </summary>
        public FightResult FightCompute()
        {
            Attack attacker_attack = attacker_attacks_left[attacker_chosen_attack];
            Attack victim_attack = victim_attacks_left[victim_chosen_attack];
            int attack_bonus = GetBonus(attacker_attack.type, victim_attack.type);
            int victim_bonus = GetBonus(victim_attack.type, attacker_attack.type);
            double attack_stat = attacker_attack.level + (attacker_attack.level > 0 ? attack_bonus : 0);
            double victim_stat = victim_attack.level + (victim_attack.level > 0 ? victim_bonus : 0);
            FightResult res;
            if (attack_stat > victim_stat)
                res = FightResult.AttackerWon;
            else if (attack_stat < victim_stat)
                res = FightResult.VictimWon;
            else
                res = (rnd.NextDouble() < 0.5) ? FightResult.AttackerWon : FightResult.VictimWon;
            return res;
        }
        
        /// <summary>
        /// The index arguments address the lists before removal. Removing the loser's attack shifts
        /// later entries of that list down by one, and Draw removes nothing.
        /// </summary>
        public FightResult Fight(FightResult res, int attacker_attack, int victim_attack)
		{
            Log.Out("Fight: attacker_attacks\n");
            foreach (Attack a in attacker_attacks_left)
            {
                Log.Out("Attack level={0} type={1}\n", a.level, a.type);
            }
            Log.Out("\nFight: victim_attacks\n");
            foreach (Attack a in victim_attacks_left)
            {
                Log.Out("Attack level={0} type={1}\n", a.level, a.type);
            }

            Log.Out("\nFight: attacker_attack={0}, victim_attack={1}\n", attacker_attack, victim_attack);

            Attack attack = attacker_attacks_left[attacker_attack];
            Attack victim = victim_attacks_left[victim_attack];
            last_attacker_attack = attack;
            last_victim_attack = victim;
            if (res == FightResult.AttackerWon)
                victim_attacks_left.RemoveAt(victim_attack);
            else if (res == FightResult.VictimWon)
                attacker_attacks_left.RemoveAt(attacker_attack);
            last_fight_result = res;
            return last_fight_result;
		}


		public enum State
		{
			PlayerInput,
			Fight,
			FightAnimation,
			WaitAfterFight,
			SilentAfterFight,   // Ending monsters and such
			WaitForButton,
			FightFinished,
		};

        public enum FightResult
        {
            AttackerWon,
            VictimWon,
            Draw,
        };
	}
}
