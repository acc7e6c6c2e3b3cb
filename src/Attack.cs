/*
 * Holds one attack card: its level, its stone, paper or scissors type, and its card definition,
 * with binary save and load and a name for each type.
 */
using Microsoft.Xna.Framework;
using System;


namespace At
{
	public class Attack
	{
		public int level;
		public AttackType type;
		public CardDef card;

		//
		// An attack+level card retrieved from the CardDef
		// list of cards
		//
		public Attack()
		{
			level = 0;
			type = AttackType.STONE;
			card = null;
		}

		public Attack(int level, CardDef c)
		{
			this.level = level;
			// The type is copied from the card, so c must not be null.
			this.type = c.Type;
			this.card = c;
		}

		public void WriteTo(System.IO.BinaryWriter w)
		{
			// Level and type are each written as a single byte, so level must be between 0 and 255
			// to load back unchanged; card must not be null because its Name is written.
			w.Write((byte)level);
			w.Write((byte)type);
			w.Write(card.Name);
		}

		public void ReadFrom(System.IO.BinaryReader r)
		{
			level = r.ReadByte();
			type = (AttackType)r.ReadByte();
			// Reads in the same order as WriteTo, then looks the card up by name in the game's
			// definition table.
			card = AtGame.Instance.CardDefinitionsByName[r.ReadString()];
		}

		public string GetIcon()
		{
            switch (type)
            {
                case AttackType.PAPER: return "combat_icon_paper";
                case AttackType.STONE: return "combat_icon_stone";
                case AttackType.SCISSORS: return "combat_icon_scissors";
            }
			// Any type other than the three handled ones throws.
			throw new System.InvalidOperationException();
		}

        public static string GetInternalName(AttackType type)
        {
            switch (type)
            {
                case AttackType.PAPER: return "paper";
                case AttackType.STONE: return "stone";
                case AttackType.SCISSORS: return "scissors";
            }
            throw new System.InvalidOperationException();
        }

	}
}
