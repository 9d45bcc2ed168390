using System;
using System.Collections.Generic;
using Calbedex.Shared.Geometry2D;

namespace VConfig.Graphics3D.GeoTools
{
	/// <summary>
	/// Triangulates a simple polygon (ear clipping); the triangles keep the polygon's winding.
	/// </summary>
	public class Mesher2D
	{
		public int[] CreateMesh(Double2[] polygon)
		{
			List<int> result = new List<int>();
			int n = polygon.Length;
			if (n < 3)
				return result.ToArray();

			double area = 0;
			for (int i = 0; i < n; i++)
			{
				Double2 p = polygon[i], q = polygon[(i + 1) % n];
				area += p.X * q.Y - q.X * p.Y;
			}
			double sign = area >= 0 ? 1 : -1;

			List<int> idx = new List<int>();
			for (int i = 0; i < n; i++)
				idx.Add(i);

			int guard = 0;
			while (idx.Count > 3 && guard < n * n)
			{
				guard++;
				bool clipped = false;
				for (int i = 0; i < idx.Count; i++)
				{
					int a = idx[(i + idx.Count - 1) % idx.Count], b = idx[i], c = idx[(i + 1) % idx.Count];
					if (Cross(polygon[a], polygon[b], polygon[c]) * sign <= 1e-12)
						continue;
					bool inside = false;
					foreach (int k in idx)
					{
						if (k == a || k == b || k == c)
							continue;
						if (InTriangle(polygon[k], polygon[a], polygon[b], polygon[c], sign))
						{
							inside = true;
							break;
						}
					}
					if (inside)
						continue;
					result.Add(a);
					result.Add(b);
					result.Add(c);
					idx.RemoveAt(i);
					clipped = true;
					break;
				}
				if (!clipped)
					break; // degenerate rest: finish as a fan below
			}
			for (int i = 1; i + 1 < idx.Count; i++)
			{
				result.Add(idx[0]);
				result.Add(idx[i]);
				result.Add(idx[i + 1]);
			}
			return result.ToArray();
		}

		private static double Cross(Double2 a, Double2 b, Double2 c)
		{
			return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
		}

		private static bool InTriangle(Double2 p, Double2 a, Double2 b, Double2 c, double sign)
		{
			return Cross(a, b, p) * sign >= 0 && Cross(b, c, p) * sign >= 0 && Cross(c, a, p) * sign >= 0;
		}
	}
}
