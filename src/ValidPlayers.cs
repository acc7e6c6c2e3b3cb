/*
 * Gives non-generic, filtered enumeration over an id-to-Player dictionary, yielding only players
 * whose Alive flag is set. ValidPlayers yields every live player, while EnumPlayers also requires
 * a PlayerAcceptable predicate to accept each one. Each GetEnumerator call returns a fresh
 * enumerator whose MoveNext skips rejected entries, so Current is always an accepted Player. Reset
 * throws, so a new pass needs a new enumerator.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;

namespace At
{
    public class ValidPlayers : IEnumerable
    {
        public Dictionary<uint, Player> list;
		public ValidPlayers(Dictionary<uint, Player> l)
		{
			list = l;
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return new ValidPlayersEnum(list);
		}
	}

	public class ValidPlayersEnum : IEnumerator
	{
		private Dictionary<uint, Player>.Enumerator e;

		public ValidPlayersEnum(Dictionary<uint, Player> p)
		{
            e = p.GetEnumerator();
		}

		public bool MoveNext()
		{
            KeyValuePair<uint, Player> kvp;
            // Advances until an entry with a live player is found, or returns false once the
            // dictionary is exhausted.
            do
            {
                if (!e.MoveNext())
                    return false;
                kvp = e.Current;
            } while (!kvp.Value.Alive);
            return true;
		}

		public void Reset() 
		{
			throw new InvalidOperationException();
		}

        /// <summary>
        /// Reads the entry the last successful MoveNext stopped on and returns its Player value.
        /// </summary>
        public object Current
        {
            get
            {
                return e.Current.Value;
            }
		}
    }

    public class EnumPlayers : IEnumerable
    {
        public Dictionary<uint, Player>.Enumerator e;
        public PlayerAcceptable pa;
        public EnumPlayers(Dictionary<uint, Player> l, PlayerAcceptable pa)
        {
            // Dictionary enumerators are structs, so this position is copied into each enumerator
            // GetEnumerator creates, and every pass starts from the beginning.
            e = l.GetEnumerator();
            this.pa = pa;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return new EnumPlayersEnum(e, pa);
		}
	}

    public class EnumPlayersEnum : IEnumerator
    {
        private Dictionary<uint, Player>.Enumerator e;
        private PlayerAcceptable pa;

        public EnumPlayersEnum(Dictionary<uint, Player>.Enumerator e,
            PlayerAcceptable pa)
        {
            this.e = e;
            this.pa = pa;
        }

        public bool MoveNext()
        {
            Player p;
            // Alive is tested first, so the predicate only ever sees live players.
            do
                if (!e.MoveNext())
                    return false;
                else
                    p = e.Current.Value;
            while (!p.Alive || !pa(p));
            return true;
        }

        public void Reset() 
        {
            throw new InvalidOperationException();
        }

        public object Current
        {
            get
            {
                return e.Current.Value;
            }
        }
    }

    public class AlivePlayers : EnumPlayers
    {
        /// <summary>
        /// Accepts everything, so AlivePlayers yields the same players as ValidPlayers.
        /// </summary>
        public static bool AcceptPlayer(Player p)
        {
            return true;
        }

        public AlivePlayers(Match m)
            : base(m.Players, AcceptPlayer)
        {
        }
    }

    public class ValidHumanPlayers : EnumPlayers
    {
        /// <summary>
        /// Subclass instances also pass this type test.
        /// </summary>
        public static bool AcceptHumanPlayer(Player p)
        {
            return (p is HumanPlayer);
        }

        public ValidHumanPlayers(Match m)
            : base(m.Players, AcceptHumanPlayer)
        {
        }
    }

    public class ValidMonsters : EnumPlayers
    {
        public static bool AcceptMonster(Player p)
        {
            return (p is Monster);
        }

        public ValidMonsters(Match m)
            : base(m.Players, AcceptMonster)
        {
        }
    }

    public class ValidPickups : EnumPlayers
    {
        public static bool AcceptPickup(Player p)
        {
            return (p is Pickup);
        }

        public ValidPickups(Match m)
            : base(m.Players, AcceptPickup)
        {
        }
    }
}
