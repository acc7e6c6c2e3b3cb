/*
 * Keeps one float per goods kind, filled from named resource entries, and reports which kind has
 * the smallest amount. NeededGood reads amounts, which stays null until Set or another writer
 * assigns it.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace At
{
    public class MatchGoodsState
    {
        public float[] amounts;

        public int NeededGood
        {
            get
            {
                // Only a strictly smaller value replaces low, so ties keep the earlier index: {2,
                // 1, 1} gives 1. An empty array throws here.
                float low = amounts[0];
                int neededGood = 0;
                for (int i = 1; i < amounts.GetLength(0); i++)
                {
                    if (amounts[i] < low)
                    {
                        low = amounts[i];
                        neededGood = i;
                    }
                }
                return neededGood;
            }
        }

        public static int ToMatchGood(string s)
        {
            // Matching ignores case, and any other name throws.
            string s2 = s.ToLower();
            if (s2 == "fruit")
                return (int)MatchGood.Fruit;
            if (s2 == "spice")
                return (int)MatchGood.Spice;
            if (s2 == "tea")
                return (int)MatchGood.Tea;
            throw new InvalidOperationException();
        }

        public void Set(List<ResourceState> l)
        {
            // Each call allocates a fresh array, so kinds missing from l stay 0 and become the
            // lowest. A repeated name keeps its later amount.
            amounts = new float[(int)MatchGood.Count];
            for (int i = 0; i < l.Count; i++)
            {
                ResourceState rs = l[i];
                amounts[ToMatchGood(rs.Name)] = rs.Amount;
            }
        }
    }
}
