/*
 * Grid points and paths stored as ordered point lists. A point writes and reads as two Int32
 * values, and paths are extended by deep copying so the source path is left unchanged.
 */
using System;
using System.Collections.Generic;

namespace At
{
	[Serializable]
	public class MapPathPoint
	{
		public int x;
		public int y;

		/// <summary>
		/// Int32.MaxValue in both coordinates marks an unset point.
		/// </summary>
		public MapPathPoint()
		{
			x = Int32.MaxValue;
			y = Int32.MaxValue;
		}

		public MapPathPoint(int x, int y)
		{
			this.x = x;
			this.y = y;
		}


		/// <summary>
		/// Compares coordinates only; a null argument throws.
		/// </summary>
		public static bool Equals(MapPathPoint a, MapPathPoint b)
		{
			return
				a.x == b.x && a.y == b.y;
		}

		public void WriteTo(System.IO.BinaryWriter w)
		{
			w.Write(x);
			w.Write(y);
		}

		public void ReadFrom(System.IO.BinaryReader r)
		{
			x = r.ReadInt32();
			y = r.ReadInt32();
		}
	}

	[Serializable]
	public class MapPath
	{
		public List<MapPathPoint> points;

		public MapPath()
		{
			points = new List<MapPathPoint>();
		}

		public MapPath(MapPathPoint start)
		{
			points = new List<MapPathPoint>();
			this.points.Add(start);
		}

		/// <summary>
		/// Keeps the first max_len points: five points trimmed to 3 lose indices 3 and 4.
		/// </summary>
		public void Trim(int max_len)
		{
			int len = this.points.Count;
			if (len > max_len)
			{
				this.points.RemoveRange(max_len, len - max_len);
			}
		}

		public int GetLength()
		{
			return points.Count;
		}

		public MapPath Clone()
		{
			MapPath copy = new MapPath();
			foreach (var p in points)
			{
				copy.points.Add(new MapPathPoint(p.x, p.y));
			}
			return copy;
		}

		public MapPath CloneAndAddPoint(MapPathPoint pt)
		{
			var copy = this.Clone();
			copy.points.Add(pt);
			return copy;
		}

		/// <summary>
		/// Throws on an empty path.
		/// </summary>
		public MapPathPoint GetLastPoint()
		{
			return points[points.Count - 1];
		}
	}
}
