/*
 * Holds a match's map: its size, islands and ports, the three resource centres and per-map limits.
 * It is built either from a maps-file template or generated from Generated* settings with a seed.
 * ComputeStaticMapData must run once the ports exist. It stores the match that AddMonster,
 * AddFinalMonster and TileAnimationsFrame use later, and it derives port prices, port-to-port path
 * lengths and the best trading pairs for the AI. WriteTo and ReadFrom handle the saved part in one
 * fixed order; set-up data and the AI tables are not part of it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;

namespace At
{
	public class Map
	{
		public Match match;
		public int Width;
		public int Height;
		public List<Island> Islands = new List<Island>();
		public List<Port> Ports = new List<Port>();
		public MapPathPoint TeaCenter, FruitCenter, SpiceCenter;
		public List<GraphicObject> Decorations = new List<GraphicObject>();
		public List<GraphicObject> Stains = new List<GraphicObject>();
		public List<TileAnimation> TileAnimations = new List<TileAnimation>();
		/// <summary>
		/// A value of -1 here and in the next three fields means the template or generated map gave
		/// no value.
		/// </summary>
		public int PickupMaxCount = -1;
		public int MonsterMaxCount = -1;
		public int QuestMaxCount = -1;
		public int OverridePlayerMoney = -1;
		public int RandomSeed;

		// set-up data: where the players start and what the map holds at the start
		public List<MapStartPosition> StartPositions = new List<MapStartPosition>();
		public List<AiPlayerInit> AiInit = new List<AiPlayerInit>();
		public MapTemplate Template;
		public int GeneratedMonsters;
		public int GeneratedAiMoney;

		// static data computed once for the AI
		public int[,] PortPathsLength;
		public List<BestUpgradePortPair> BestUpgradePairs;
		public int UsedBestUpgrade;

		Random anim_rnd = new Random();
		double last_animation_t;

		public static readonly string[] Difficulties = { "Easy", "Medium", "Hard" };
		public static readonly string[] Sizes = { "Small", "Medium", "Large" };

		// A map laid out by a template of the maps file.
		public static Map FromTemplate(AtGame game, MapTemplate t)
		{
			Map map = new Map();
			map.Template = t;
			map.Width = t.Width;
			map.Height = t.Height;
			map.PickupMaxCount = t.PickupMaxCount;
			map.MonsterMaxCount = t.MonsterMaxCount;
			map.QuestMaxCount = t.QuestMaxCount;
			map.OverridePlayerMoney = t.OverridePlayerMoney;
			map.RandomSeed = t.RandomSeed;
			// The template's own lists are shared with the map, not copied.
			map.StartPositions = t.StartPositions;
			map.AiInit = t.AiInit;
			foreach (MapTemplateIsland ti in t.Island)
			{
				Island isle = map.AddIsland(game, game.island_templates.islands.First(it => it.Name == ti.Name), ti.X, ti.Y);
				// Ports take their upgrade attack in order from the template. Ports or entries
				// beyond the shorter of the two lists are left unchanged.
				for (int i = 0; i < isle.Ports.Count && i < ti.Port.Count; i++)
					isle.Ports[i].UpgradeAttack = (AttackType)Enum.Parse(typeof(AttackType), ti.Port[i].UpgradeAttack);
			}
			foreach (MapTemplateArtefact a in t.Artefacts)
				map.Ports.First(p => p.Name == a.Port).ArtefactInPort = a.Artefact;
			map.TeaCenter = new MapPathPoint(t.TeaResourceCenterX, t.TeaResourceCenterY);
			map.FruitCenter = new MapPathPoint(t.FruitResourceCenterX, t.FruitResourceCenterY);
			map.SpiceCenter = new MapPathPoint(t.SpiceResourceCenterX, t.SpiceResourceCenterY);
			map.CreateGraphics(game);
			return map;
		}

		public static int GetGeneratedSetting(int difficulty, int size, string name)
		{
			// Builds a settings field name by reflection. For example, difficulty 1, size 2 and
			// name "Width" give "GeneratedMediumLargeMapWidth". A missing field makes GetField
			// return null and the call throw.
			return (int)typeof(Settings).GetField("Generated" + Difficulties[difficulty] + Sizes[size] + "Map" + name).GetValue(Global.Settings);
		}

		// A map generated for a difficulty (0-2) and a size (0-2) from the Generated* settings.
		public static Map Generate(AtGame game, int difficulty, int size, int seed)
		{
			Random rnd = new Random(seed);
			Map map = new Map();
			map.RandomSeed = seed;
			map.Width = GetGeneratedSetting(difficulty, size, "Width");
			map.Height = GetGeneratedSetting(difficulty, size, "Height");
			map.GeneratedMonsters = GetGeneratedSetting(difficulty, size, "Monsters");
			map.GeneratedAiMoney = GetGeneratedSetting(difficulty, size, "AIMoney");
			int ai_players = GetGeneratedSetting(difficulty, size, "AIPlayers");
			for (int i = 0; i < ai_players; i++)
				map.AiInit.Add(new AiPlayerInit());

			bool[,] used = new bool[map.Width, map.Height];
			List<IslandTemplate> templates = game.island_templates.islands;
			// Asks for one island per 45 tiles, and at least 4. For example, 60 × 45 = 2700 tiles
			// gives 60 islands. The search stops after 500 tries even if fewer islands fit.
			int wanted = Math.Max(4, map.Width * map.Height / 45);
			for (int tries = 0; tries < 500 && map.Islands.Count < wanted; tries++)
			{
				IslandTemplate it = templates[rnd.Next(templates.Count)];
				// Next's upper bound is exclusive, so x stays in [1, Width - maskWidth - 2]. This
				// keeps the one-tile ring checked around the island inside the array.
				int x = rnd.Next(1, map.Width - it.Mask.Width - 1);
				int y = rnd.Next(1, map.Height - it.Mask.Height - 1);
				if (!IslandFits(used, it, x, y))
					continue;
				Island isle = map.AddIsland(game, it, x, y);
				foreach (Port p in isle.Ports)
					p.UpgradeAttack = (AttackType)rnd.Next((int)AttackType.COUNT);
				// The island plus a one-tile ring is marked as used, so later islands keep at
				// least one water tile between them. Ports are marked too.
				for (int ty = y - 1; ty <= y + it.Mask.Height; ty++)
					for (int tx = x - 1; tx <= x + it.Mask.Width; tx++)
						used[tx, ty] = true;
				foreach (Port p in isle.Ports)
					used[p.X, p.Y] = true;
			}
			List<Port> ports = new List<Port>(map.Ports);
			// Up to three different ports get artefacts 0, 1 and 2; each chosen port is removed
			// from the list so it cannot be picked twice.
			for (int a = 0; a < 3 && ports.Count > 0; a++)
			{
				Port p = ports[rnd.Next(ports.Count)];
				ports.Remove(p);
				p.ArtefactInPort = a;
			}
			MapPathPoint[] centers = new MapPathPoint[3];
			for (int i = 0; i < 3; i++)
			{
				// Each centre is tried up to 100 times to lie at least the shift distance from the
				// earlier centres. If every try fails, the last try is kept.
				for (int tries = 0; tries < 100; tries++)
				{
					centers[i] = new MapPathPoint(rnd.Next(map.Width), rnd.Next(map.Height));
					if (centers.Take(i).All(c => map.Distance(c.x, c.y, centers[i].x, centers[i].y) >= Global.Settings.IndependentResourceCenterShift))
						break;
				}
			}
			map.TeaCenter = centers[0];
			map.SpiceCenter = centers[1];
			map.FruitCenter = centers[2];
			map.CreateGraphics(game);
			return map;
		}

		static bool IslandFits(bool[,] used, IslandTemplate it, int x, int y)
		{
			for (int ty = y - 1; ty <= y + it.Mask.Height; ty++)
				for (int tx = x - 1; tx <= x + it.Mask.Width; tx++)
					if (used[tx, ty])
						return false;
			// Every port tile, placed relative to the island's corner, must lie strictly inside
			// the map border and on a tile not yet used.
			return it.Ports.All(p => x + p.X > 0 && y + p.Y > 0 && x + p.X < used.GetLength(0) - 1 && y + p.Y < used.GetLength(1) - 1 && !used[x + p.X, y + p.Y]);
		}

		Island AddIsland(AtGame game, IslandTemplate it, int x, int y)
		{
			Island isle = it.CreateIsland(game, x, y);
			foreach (Port p in isle.Ports)
			{
				// Template ports are relative to the island, so they are moved to map coordinates
				// before being added to the map's port list.
				p.X += x;
				p.Y += y;
				Ports.Add(p);
			}
			Islands.Add(isle);
			return isle;
		}

		void CreateGraphics(AtGame game)
		{
			List<Stain> stains = new List<Stain>();
			stains.Add(new Stain(SpriteEffect.Multiply, "stain_0", 0.2f, 0.4f, 1f, 2f, 256, 512));
			stains.Add(new Stain(SpriteEffect.Multiply, "stain_1", 0.2f, 0.4f, 0.5f, 1f, 128, 384));
			Stains = new StainGenerator(game, this).Generate(stains);
		}

		public int Distance(int x0, int y0, int x1, int y1)
		{
			// Manhattan distance: (1,2) to (4,0) is 3 + 2 = 5.
			return Math.Abs(x1 - x0) + Math.Abs(y1 - y0);
		}

		// The price of a good at a distance from its resource centre: 1 at the centre, rising by max over range tiles, at most max.
		public int PriceByDistance(int dist, int range, int max)
		{
			// Integer division. For example, dist 10, range 20 and max 9 give 1 + 90 / 20 = 5,
			// which is then kept within [1, max].
			return Math.Max(1, Math.Min(max, 1 + dist * max / range));
		}

		MapPathPoint GetCenter(int good)
		{
			// Any good index other than tea or spice maps to the fruit centre.
			return good == (int)MatchGood.Tea ? TeaCenter : (good == (int)MatchGood.Spice ? SpiceCenter : FruitCenter);
		}

		public void ComputeStaticMapData(Match m)
		{
			match = m;
			foreach (Port p in Ports)
			{
				for (int g = 0; g < 3; g++)
				{
					MapPathPoint c = GetCenter(g);
					// Each price is capped at MaxPrice - 1.
					p.StaticGoodsPrices[g] = PriceByDistance(Distance(p.X, p.Y, c.x, c.y), Global.Settings.PriceRange, Global.Settings.MaxPrice - 1);
				}
			}

			int n = Ports.Count;
			PortPathsLength = new int[n, n];
			for (int a = 0; a < n; a++)
			{
				MapPath[,] bmp;
				// One path search from each port, with no target point, fills a grid of paths to
				// every reachable tile.
				m.ComputePath(new MapPathPoint(Ports[a].X, Ports[a].Y), new MapPathPoint(), Width * Height, TileAttributeFlags.Obstacle, TileAttributeFlags.Nothing, out bmp);
				for (int b = 0; b < n; b++)
				{
					MapPath path = bmp[Ports[b].X, Ports[b].Y];
					// The length is the path's point count minus one, which is the step count. A
					// port with no path gets int.MaxValue and one port to itself gets 0.
					PortPathsLength[a, b] = a == b ? 0 : (path == null ? int.MaxValue : path.GetLength() - 1);
				}
			}

			BestUpgradePairs = new List<BestUpgradePortPair>();
			for (int a = 0; a < n; a++)
			{
				for (int b = a + 1; b < n; b++)
				{
					if (PortPathsLength[a, b] == int.MaxValue)
						continue;
					int[] pa = Ports[a].StaticGoodsPrices, pb = Ports[b].StaticGoodsPrices;
					int ga = 0, gb = 0;
					// ga is the good with the biggest gain bought at a and sold at b; gb is the
					// same in reverse. Ties keep the lower index. For example, pa {2,5,8} and pb
					// {6,3,4} give ga 0 (gain 4) and gb 2 (gain 4).
					for (int g = 1; g < 3; g++)
					{
						if (pb[g] - pa[g] > pb[ga] - pa[ga]) ga = g;
						if (pa[g] - pb[g] > pa[gb] - pb[gb]) gb = g;
					}
					int gain = (pb[ga] - pa[ga]) + (pa[gb] - pb[gb]);
					// The gain is per tile in hundredths. In the example above, a total of 8 over
					// 16 tiles gives 800 / 16 = 50.
					BestUpgradePairs.Add(new BestUpgradePortPair(gain * 100 / Math.Max(1, PortPathsLength[a, b]), Ports[a], Ports[b], ga, gb));
				}
			}
			// The list is sorted best first, and only the top four pairs are kept.
			BestUpgradePairs.Sort((x, y) => y.PricePerTile - x.PricePerTile);
			if (BestUpgradePairs.Count > 4)
				BestUpgradePairs.RemoveRange(4, BestUpgradePairs.Count - 4);
			UsedBestUpgrade = 0;
		}

		bool IsFreeTile(int x, int y, TileAttributeFlags f)
		{
			// The coordinates are ignored; only a tile with no attribute flags counts as free.
			return f == TileAttributeFlags.Nothing;
		}

		// A wandering monster of a level that fits the players, on a free tile far from the human players.
		public Monster AddMonster()
		{
			int x, y, min, max;
			match.GetAttackLevelsForNewMonster(out min, out max);
			match.FindFreePosition(out x, out y, match.Rnd, 20, IsFreeTile, p => p is HumanPlayer);
			Monster m = match.Game.CreateMonster(x, y, min, max);
			m.SetAI_Wander(3, 3);
			return m;
		}

		// The final monster, guarding its tile once all artefacts are found.
		public Monster AddFinalMonster()
		{
			int x, y;
			match.FindFreePosition(out x, out y, match.Rnd, 20, IsFreeTile, p => p is HumanPlayer);
			MonsterDef def = match.Game.MonsterDefinitions.First(d => d.FightIcon == "monster_9_big");
			Monster m = new Monster();
			m.Set(x, y, def.Name, def.Avatar, def.Icon, def.FightIcon);
			// With FinalMonsterOneAttackWeaker set, the first attack is one level lower. Cards
			// repeat in a cycle: 3 cards and 5 attacks use cards 0, 1, 2, 0, 1.
			for (int i = 0; i < Global.Settings.FinalMonsterAttackCount; i++)
			{
				int level = Global.Settings.FinalMonsterAttackLevel;
				if (Global.Settings.FinalMonsterOneAttackWeaker && i == 0)
					level--;
				m.AddAttack(level, match.Game.CardDefinitionsByName[def.Cards[i % def.Cards.Count]]);
			}
			return m;
		}

		// Water animations come and go on free tiles, one per TileAnimationsDensity tiles.
		public void TileAnimationsFrame(double t)
		{
			TileAnimations.RemoveAll(a => t > a.StartTime + a.Duration);
			// The wait between attempts is the pause divided by the number of animations allowed.
			// For example, 5000 tiles at density 250 allow 20, so a pause of 40 gives 2 between
			// attempts.
			if (t - last_animation_t < Global.Settings.TileAnimationsPause / Math.Max(1, Width * Height / Global.Settings.TileAnimationsDensity))
				return;
			// The time is updated before the cap and tile checks, so a full list or a non-free
			// tile still uses up the attempt.
			last_animation_t = t;
			if (TileAnimations.Count >= Width * Height / Global.Settings.TileAnimationsDensity)
				return;
			int x = anim_rnd.Next(Width), y = anim_rnd.Next(Height);
			if (match.TileAttributes[x, y].Flags != TileAttributeFlags.Nothing)
				return;
			TileAnimation ani = new TileAnimation(t);
			ani.X = x;
			ani.Y = y;
			ani.SetAnimation(match.Game, "anim_water_" + anim_rnd.Next(3));
			TileAnimations.Add(ani);
		}

		public void WriteTo(BinaryWriter w)
		{
			// ReadFrom must read these values back in exactly this order.
			w.Write(Width);
			w.Write(Height);
			w.Write(Islands.Count);
			foreach (Island isle in Islands)
				isle.WriteTo(w);
			TeaCenter.WriteTo(w);
			FruitCenter.WriteTo(w);
			SpiceCenter.WriteTo(w);
			w.Write(Stains.Count);
			foreach (GraphicObject go in Stains)
				go.WriteTo(w);
			w.Write(PickupMaxCount);
			w.Write(MonsterMaxCount);
			w.Write(QuestMaxCount);
			w.Write(OverridePlayerMoney);
		}

		public void ReadFrom(BinaryReader r)
		{
			// Islands, ports and stains are appended to the lists, so reading expects a fresh map.
			Width = r.ReadInt32();
			Height = r.ReadInt32();
			int count = r.ReadInt32();
			for (int i = 0; i < count; i++)
			{
				Island isle = new Island();
				isle.ReadFrom(r);
				foreach (Port p in isle.Ports)
				{
					// The port's island link is not saved, so it is set again while reading.
					p.Island = isle;
					Ports.Add(p);
				}
				Islands.Add(isle);
			}
			TeaCenter = new MapPathPoint();
			TeaCenter.ReadFrom(r);
			FruitCenter = new MapPathPoint();
			FruitCenter.ReadFrom(r);
			SpiceCenter = new MapPathPoint();
			SpiceCenter.ReadFrom(r);
			count = r.ReadInt32();
			for (int i = 0; i < count; i++)
			{
				GraphicObject go = new GraphicObject();
				go.ReadFrom(r);
				Stains.Add(go);
			}
			PickupMaxCount = r.ReadInt32();
			MonsterMaxCount = r.ReadInt32();
			QuestMaxCount = r.ReadInt32();
			OverridePlayerMoney = r.ReadInt32();
		}
	}
}
