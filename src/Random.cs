/*
 * Linear congruential generator on a uint state, seeded from the clock or from a given int. Next
 * yields 15-bit values from 0 to 32767, and the other overloads reduce those by modulo.
 */
using System;

namespace At {
	public class Random {
		uint seed;

		public Random() {
			seed = (uint)DateTime.Now.Ticks;
		}

		public Random(int s) {
			seed = (uint)s;
		}

		public int Next() {
			return (int)(seed = seed * 214013 + 2531011) >> 16 & 32767;
		}
		public int Next(int maxValue)
		{
			if(maxValue <= 0) {
				return 0;
			}
			return Next() % maxValue;
		}
		public int Next(int minValue, int maxValue)
		{
			if (minValue == maxValue) {
				return minValue;
			}
			// A maxValue below minValue returns minValue; the result is always below maxValue.
			return minValue + ( (maxValue > minValue) ? ( Next() % (maxValue - minValue) ) : 0 );
		}
		public double NextDouble() {
			return Next() / 32768.0;
		}
	};
}
