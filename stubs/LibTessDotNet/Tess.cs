// Stand-in for LibTessDotNet (polygon tessellator), which the package registry here does not serve.
using System;
using System.Collections.Generic;

namespace LibTessDotNet
{
	public struct ContourVertex
	{
		public double X, Y, Z;
		/// <summary>Caller's tag, handed back with the output vertex.</summary>
		public object Data;
	}

	/// <summary>
	/// Tessellates non-intersecting contours (outlines with holes, nested islands) in any plane by the winding rule:
	/// holes are bridged into their outline and the result is cut into triangles by ear clipping. No vertex is added.
	/// Output triangles turn counter-clockwise about the contours' mean normal (the way most of the outline turns).
	/// </summary>
	public class Tess
	{
		readonly List<ContourVertex> vertices = new List<ContourVertex>();
		readonly List<int[]> contours = new List<int[]>();

		/// <summary>All vertices added, in order; Elements index into them.</summary>
		public ContourVertex[] Vertices { get; private set; }
		/// <summary>polySize indices per polygon, unused places -1.</summary>
		public int[] Elements { get; private set; }

		public void AddContour(ContourVertex[] contour)
		{
			var idx = new int[contour.Length];
			for (int i = 0; i < contour.Length; i++)
			{
				idx[i] = vertices.Count;
				vertices.Add(contour[i]);
			}
			contours.Add(idx);
		}

		struct P { public double X, Y; public int Index; }

		public void Tessellate(WindingRule rule, int polySize)
		{
			Vertices = vertices.ToArray();
			var tris = new List<int>();
			var rings = Project();
			int n = rings.Count;
			var area = new double[n];
			for (int i = 0; i < n; i++) area[i] = Area(rings[i]);
			// parent = smallest contour containing this one; winding inside a contour = its own turn + those of all around it
			var parent = new int[n];
			var winding = new int[n];
			for (int i = 0; i < n; i++)
			{
				parent[i] = -1;
				winding[i] = Math.Sign(area[i]);
				for (int j = 0; j < n; j++)
				{
					if (j == i || !Inside(rings[j], rings[i])) continue;
					winding[i] += Math.Sign(area[j]);
					if (parent[i] < 0 || Math.Abs(area[j]) < Math.Abs(area[parent[i]])) parent[i] = j;
				}
			}
			for (int i = 0; i < n; i++)
			{
				if (!IsInside(rule, winding[i])) continue;
				var outer = Oriented(rings[i], true);
				var holes = new List<List<P>>();
				for (int j = 0; j < n; j++)
					if (parent[j] == i) holes.Add(Oriented(rings[j], false));
				ClipEars(Bridge(outer, holes), tris);
			}
			var elements = new List<int>();
			for (int t = 0; t < tris.Count; t += 3)
			{
				elements.Add(tris[t]); elements.Add(tris[t + 1]); elements.Add(tris[t + 2]);
				for (int k = 3; k < polySize; k++) elements.Add(-1);
			}
			Elements = elements.ToArray();
		}

		static bool IsInside(WindingRule rule, int w)
		{
			return rule == WindingRule.EvenOdd ? (w & 1) != 0 : w != 0;
		}

		// Onto the plane across the largest component of the Newell normal, turned so that the total area is positive.
		List<List<P>> Project()
		{
			double nx = 0, ny = 0, nz = 0;
			foreach (var c in contours)
				for (int i = 0; i < c.Length; i++)
				{
					var a = vertices[c[i]];
					var b = vertices[c[(i + 1) % c.Length]];
					nx += (a.Y - b.Y) * (a.Z + b.Z);
					ny += (a.Z - b.Z) * (a.X + b.X);
					nz += (a.X - b.X) * (a.Y + b.Y);
				}
			int axis = Math.Abs(nx) > Math.Abs(ny) ? (Math.Abs(nx) > Math.Abs(nz) ? 0 : 2) : (Math.Abs(ny) > Math.Abs(nz) ? 1 : 2);
			double sign = axis == 0 ? nx : axis == 1 ? ny : nz;
			var rings = new List<List<P>>();
			if (sign == 0) return rings;
			foreach (var c in contours)
			{
				var ring = new List<P>();
				foreach (int i in c)
				{
					var v = vertices[i];
					double u = axis == 0 ? v.Y : axis == 1 ? v.Z : v.X;
					double w = axis == 0 ? v.Z : axis == 1 ? v.X : v.Y;
					var p = sign > 0 ? new P { X = u, Y = w, Index = i } : new P { X = w, Y = u, Index = i };
					if (ring.Count == 0 || !Same(ring[ring.Count - 1], p)) ring.Add(p);
				}
				while (ring.Count > 1 && Same(ring[0], ring[ring.Count - 1])) ring.RemoveAt(ring.Count - 1);
				if (ring.Count >= 3 && Area(ring) != 0) rings.Add(ring);
			}
			return rings;
		}

		static bool Same(P a, P b) { return a.X == b.X && a.Y == b.Y; }

		static double Cross(P a, P b, P c) { return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X); }

		static double Area(List<P> r)
		{
			double s = 0;
			for (int i = 0; i < r.Count; i++)
			{
				var a = r[i]; var b = r[(i + 1) % r.Count];
				s += a.X * b.Y - b.X * a.Y;
			}
			return s / 2;
		}

		static List<P> Oriented(List<P> r, bool ccw)
		{
			var o = new List<P>(r);
			if ((Area(o) > 0) != ccw) o.Reverse();
			return o;
		}

		static bool PointInRing(List<P> r, P p)
		{
			bool inside = false;
			for (int i = 0, j = r.Count - 1; i < r.Count; j = i++)
				if ((r[i].Y > p.Y) != (r[j].Y > p.Y) && p.X < (r[j].X - r[i].X) * (p.Y - r[i].Y) / (r[j].Y - r[i].Y) + r[i].X)
					inside = !inside;
			return inside;
		}

		// Whether ring a lies inside ring b: decided by a's first vertex not on b's outline.
		static bool Inside(List<P> b, List<P> a)
		{
			foreach (var p in a)
			{
				bool onOutline = false;
				for (int i = 0; i < b.Count && !onOutline; i++)
					onOutline = OnSegment(b[i], b[(i + 1) % b.Count], p);
				if (!onOutline) return PointInRing(b, p);
			}
			return false;
		}

		static bool OnSegment(P a, P b, P p)
		{
			return Cross(a, b, p) == 0 && Math.Min(a.X, b.X) <= p.X && p.X <= Math.Max(a.X, b.X) && Math.Min(a.Y, b.Y) <= p.Y && p.Y <= Math.Max(a.Y, b.Y);
		}

		static bool SegmentsCross(P a, P b, P c, P d)
		{
			double d1 = Cross(a, b, c), d2 = Cross(a, b, d), d3 = Cross(c, d, a), d4 = Cross(c, d, b);
			return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
		}

		// Whether the direction m->v leaves vertex i of ring r into the ring's (ccw) interior.
		static bool LocallyInside(List<P> r, int i, P v)
		{
			P prev = r[(i + r.Count - 1) % r.Count], cur = r[i], next = r[(i + 1) % r.Count];
			if (Cross(prev, cur, next) >= 0)
				return Cross(cur, next, v) >= 0 && Cross(prev, cur, v) >= 0;
			return Cross(cur, next, v) >= 0 || Cross(prev, cur, v) >= 0;
		}

		// Joins each hole (cw) to the outline (ccw) by a pair of edges to the nearest outline vertex it sees.
		static List<P> Bridge(List<P> outer, List<List<P>> holes)
		{
			holes.Sort((a, b) => MaxX(b).CompareTo(MaxX(a)));
			for (int h = 0; h < holes.Count; h++)
			{
				var hole = holes[h];
				int mi = 0;
				for (int i = 1; i < hole.Count; i++) if (hole[i].X > hole[mi].X) mi = i;
				P m = hole[mi];
				int best = -1;
				double bestDist = double.MaxValue;
				for (int i = 0; i < outer.Count; i++)
				{
					P v = outer[i];
					double d = (v.X - m.X) * (v.X - m.X) + (v.Y - m.Y) * (v.Y - m.Y);
					if (d >= bestDist || !LocallyInside(outer, i, m) || !LocallyInside(hole, mi, v)) continue;
					if (Blocked(outer, m, v) || Blocked(hole, m, v)) continue;
					bool free = true;
					for (int k = h + 1; k < holes.Count && free; k++) free = !Blocked(holes[k], m, v);
					if (!free) continue;
					best = i;
					bestDist = d;
				}
				if (best < 0) continue;
				var merged = new List<P>(outer.Count + hole.Count + 2);
				merged.AddRange(outer.GetRange(0, best + 1));
				for (int k = 0; k <= hole.Count; k++) merged.Add(hole[(mi + k) % hole.Count]);
				merged.AddRange(outer.GetRange(best, outer.Count - best));
				outer = merged;
			}
			return outer;
		}

		static double MaxX(List<P> r)
		{
			double x = double.MinValue;
			foreach (var p in r) x = Math.Max(x, p.X);
			return x;
		}

		static bool Blocked(List<P> r, P a, P b)
		{
			for (int i = 0; i < r.Count; i++)
				if (SegmentsCross(a, b, r[i], r[(i + 1) % r.Count])) return true;
			return false;
		}

		static bool InTriangle(P a, P b, P c, P p)
		{
			return Cross(a, b, p) >= 0 && Cross(b, c, p) >= 0 && Cross(c, a, p) >= 0;
		}

		static void ClipEars(List<P> poly, List<int> tris)
		{
			var ring = new List<P>(poly);
			int start = 0;
			while (ring.Count > 3)
			{
				int n = ring.Count, ear = -1;
				for (int j = 0; j < n && ear < 0; j++)
				{
					int i = (start + j) % n;
					P a = ring[(i + n - 1) % n], b = ring[i], c = ring[(i + 1) % n];
					if (Cross(a, b, c) <= 0) continue;
					bool empty = true;
					for (int k = 0; k < n && empty; k++)
					{
						P p = ring[k];
						if (Same(p, a) || Same(p, b) || Same(p, c)) continue;
						empty = !InTriangle(a, b, c, p);
					}
					if (empty) ear = i;
				}
				if (ear < 0)
				{
					// no clean ear (rounding, touching outlines): drop a flat vertex, else cut the first convex one
					int flat = -1;
					for (int i = 0; i < n && flat < 0; i++)
						if (Cross(ring[(i + n - 1) % n], ring[i], ring[(i + 1) % n]) == 0) flat = i;
					if (flat >= 0) { ring.RemoveAt(flat); continue; }
					for (int i = 0; i < n && ear < 0; i++)
						if (Cross(ring[(i + n - 1) % n], ring[i], ring[(i + 1) % n]) > 0) ear = i;
					if (ear < 0) return;
				}
				tris.Add(ring[(ear + n - 1) % n].Index); tris.Add(ring[ear].Index); tris.Add(ring[(ear + 1) % n].Index);
				ring.RemoveAt(ear);
				start = ear > 0 ? ear - 1 : 0;
			}
			if (ring.Count == 3 && Cross(ring[0], ring[1], ring[2]) > 0)
			{
				tris.Add(ring[0].Index); tris.Add(ring[1].Index); tris.Add(ring[2].Index);
			}
		}
	}
}
