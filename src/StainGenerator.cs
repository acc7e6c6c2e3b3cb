/*
 * Scatters stain sprites at random over the map area, at 128 units per map cell. Generate takes
 * the stain definitions in order and places as many copies of each as its spacing limits allow.
 * The placed stains are returned as GraphicObjects. AllStains and CurStains are reset on every
 * call and hold the boxes placed by earlier definitions and by the current one.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace At
{
	public class Stain
	{
		public float MinOpacity;
		public float MaxOpacity;
		public float MinScale;
		public float MaxScale;
		public int MinDistOther;
		public int MinDistSame;
		public string Icon;
		public SpriteEffect Effect;
		public bool EnableRandomRotation;

		public Stain()
		{
			EnableRandomRotation = true;
			MinOpacity = MaxOpacity = 1f;
			MinScale = MaxScale = 1f;
			MinDistOther = MinDistSame = 0;
			Effect = SpriteEffect.Normal;
		}

		public Stain(SpriteEffect eff, string icon, float min_op, float max_op, float min_scl, float max_scl, int dist_other, int dist_same)
		{
			EnableRandomRotation = true;
			Effect = eff;
			Icon = icon;
			MinOpacity = min_op;
			MaxOpacity = max_op;
			MinScale = min_scl;
			MaxScale = max_scl;
			MinDistOther = dist_other;
			MinDistSame = dist_same;
		}
	}

	public class StainGenerator
	{
		private AtGame Game;
		private List<Rect> AllStains;
		private List<Rect> CurStains;
		private Rect RootRect;

		public struct Rect
		{
			public int X1;
			public int Y1;
			public int X2;
			public int Y2;

			/// <summary>
			/// Arguments run x1, x2, y1, y2, not x1, y1, x2, y2.
			/// </summary>
			public Rect(int x1, int x2, int y1, int y2)
			{
				X1 = x1;
				X2 = x2;
				Y1 = y1;
				Y2 = y2;
			}
		}

		public StainGenerator(AtGame g, Map map)
		{
			Game = g;
			int ExtendLeft = 0;
			int ExtendUp = 0;
			// With both extensions zero, this spans 0 to 128 * map.Width across and 0 to 128 *
			// map.Height down.
			RootRect = new Rect(128 * -ExtendLeft, 128 * (map.Width + ExtendLeft), 128 * -ExtendUp, 128 * (map.Height + ExtendUp));
		}

		/// <summary>
		/// Returns the gap between two ranges on one axis minus one, or 0 when they overlap or
		/// meet: 0..10 and 15..20 give 15 - 10 - 1 = 4.
		/// </summary>
		private int GetDist(int a1, int a2, int b1, int b2)
		{
			if (a2 < b1)
				return b1 - a2 - 1;
			else if (b2 < a1)
				return a1 - b2 - 1;
			else
				return 0;
		}

		public int GetMinDist(Rect rect, List<Rect> list)
		{
			// An empty list returns Int32.MaxValue, so it never blocks a candidate.
			int min_dist = Int32.MaxValue;
			foreach (Rect other_rect in list)
			{
				int dist_x = GetDist(other_rect.X1, other_rect.X2, rect.X1, rect.X2);
				int dist_y = GetDist(other_rect.Y1, other_rect.Y2, rect.Y1, rect.Y2);

				// Combines the two axis gaps as a Euclidean distance truncated to an integer.
				int dist = (int)Math.Sqrt(dist_x * dist_x + dist_y * dist_y);

				min_dist = Math.Min(min_dist, dist);
			}
			return min_dist;
		}

		public List<GraphicObject> Generate(List<Stain> stain_def)
		{
			Random rand = new Random();
			List<GraphicObject> gen = new List<GraphicObject>();

			AllStains = new List<Rect>();
			CurStains = new List<Rect>();

			foreach (Stain def in stain_def)
			{
				Icon icon = Game.GetIcon(def.Icon);
				Rectangle tex_rect = icon.ComputeRectangle(icon.TextureHandle.Width, icon.TextureHandle.Height);

				// Places one stain per pass; opacity and scale are drawn once per pass and shared
				// by all 100 tries.
				while (true)
				{
					float opacity = (float)(def.MinOpacity + (def.MaxOpacity - def.MinOpacity) * rand.NextDouble());
					float scale = (float)(def.MinScale + (def.MaxScale - def.MinScale) * rand.NextDouble());
					int min_dist_other = def.MinDistOther;
					int min_dist_same = def.MinDistSame;

					int w = (int)((tex_rect.Right - tex_rect.Left) * scale);
					int h = (int)((tex_rect.Bottom - tex_rect.Top) * scale);

					Rect rect = new Rect(0, 0, 0, 0);
					Rect best_rect = new Rect(0, 0, 0, 0);
					int best_dist = 0;

					for (int i = 0; i < 100; ++i)
					{
						// Keeps the scaled box inside RootRect; a box wider or taller than
						// RootRect gives Random.Next a negative bound, which throws.
						int x1 = RootRect.X1 + rand.Next(RootRect.X2 - RootRect.X1 - w);
						int y1 = RootRect.Y1 + rand.Next(RootRect.Y2 - RootRect.Y1 - h);

						rect.X1 = x1;
						rect.X2 = x1 + w;
						rect.Y1 = y1;
						rect.Y2 = y1 + h;

						int min_dist_all_from_this = GetMinDist(rect, AllStains);
						// A candidate must be farther than MinDistOther from every stain of
						// earlier definitions, and farther than MinDistSame from this definition's
						// own stains.
						if (min_dist_all_from_this <= min_dist_other)
							continue;

						int min_dist_cur_from_this = GetMinDist(rect, CurStains);
						if (min_dist_cur_from_this <= min_dist_same)
							continue;

						// Among accepted tries, the one with the largest gap to its nearest
						// neighbour wins, which spreads stains out.
						int min_dist = Math.Min(min_dist_all_from_this, min_dist_cur_from_this);
						if (min_dist > best_dist)
						{
							best_dist = min_dist;
							best_rect = rect;
						}
					}

					// If no try is accepted, best_dist stays 0 and this definition ends; this
					// break is the loop's only exit.
					if (best_dist == 0)
					{
						break;
					}

					CurStains.Add(best_rect);

					GraphicObject go = new GraphicObject();
					go.X = best_rect.X1;
					go.W = best_rect.X2 - best_rect.X1;
					go.Y = best_rect.Y1;
					go.H = best_rect.Y2 - best_rect.Y1;
					go.Icon = def.Icon;
					// Uses a white tint with alpha taken from opacity, so 0.5 gives alpha 127.
					go.Color = new Color((byte)255, (byte)255, (byte)255, (byte)(opacity * 255));
					go.Effect = def.Effect;
					go.Rotation = def.EnableRandomRotation ? (float)(rand.NextDouble() * Math.PI * 2.0) : 0f;
					gen.Add(go);
				}

				// Moving these boxes into AllStains makes later definitions treat them as other
				// stains.
				foreach (Rect r in CurStains)
				{
					AllStains.Add(r);
				}
				CurStains.Clear();
			}

			return gen;
		}
	}
}
