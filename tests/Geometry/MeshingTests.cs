using System;
using System.Collections.Generic;
using Calbedex.Shared.Geometry2D;
using Calbedex.Shared.Geometry3D;
using LibTessDotNet;
using SlimDX;
using VConfigData.DXUtils;
using Xunit;

namespace Tests.Geometry
{
	public class MeshingTests
	{
		static List<Double2> Square(double x0, double y0, double size, bool ccw)
		{
			var s = new List<Double2> { new Double2(x0, y0), new Double2(x0 + size, y0), new Double2(x0 + size, y0 + size), new Double2(x0, y0 + size) };
			if (!ccw) s.Reverse();
			return s;
		}

		// summed signed area of the triangles; positive when they turn counter-clockwise
		static double Area(List<Double2> points, int[] tris, int stride)
		{
			double a = 0;
			for (int t = 0; t < tris.Length; t += stride)
			{
				Double2 p = points[tris[t]], q = points[tris[t + 1]], r = points[tris[t + 2]];
				a += ((q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X)) / 2;
			}
			return a;
		}

		[Fact]
		public void WindingRuleDecidesWhetherAnInnerContourIsAHole()
		{
			// outline 4x4 ccw, inner 2x2 cw: a hole under EvenOdd and NonZero
			var contours = new List<List<Double2>> { Square(0, 0, 4, true), Square(1, 1, 2, false) };
			var points = new List<Double2>(contours[0]); points.AddRange(contours[1]);
			int[] tris = Mesher2DLibTess.Triangulate(contours, WindingRule.NonZero);
			Assert.Equal(8 * 3, tris.Length);
			Assert.Equal(12, Area(points, tris, 3), 9);
			Assert.Equal(12, Area(points, Mesher2DLibTess.Triangulate(contours, WindingRule.EvenOdd), 3), 9);

			// inner turning the same way: winding 2 there, filled by NonZero, a hole by EvenOdd
			contours[1] = Square(1, 1, 2, true);
			points = new List<Double2>(contours[0]); points.AddRange(contours[1]);
			Assert.Equal(16, Area(points, Mesher2DLibTess.Triangulate(contours, WindingRule.NonZero), 3), 9);
			Assert.Equal(12, Area(points, Mesher2DLibTess.Triangulate(contours, WindingRule.EvenOdd), 3), 9);

			// clockwise outline: triangles turn clockwise too
			contours = new List<List<Double2>> { Square(0, 0, 4, false) };
			Assert.Equal(-16, Area(contours[0], Mesher2DLibTess.Triangulate(contours, WindingRule.Positive), 3), 9);
		}

		[Fact]
		public void TesselateGivesGroupsOfFourWithTrianglesMarkedAndIslandsInHoles()
		{
			// L-shaped outline with a hole holding an island, in the XZ plane
			var outline = new List<Double2> { new Double2(0, 0), new Double2(10, 0), new Double2(10, 4), new Double2(4, 4), new Double2(4, 10), new Double2(0, 10) };
			var contours2 = new List<List<Double2>> { outline, Square(1, 1, 2, false), Square(1.5, 1.5, 1, true) };
			var contours = contours2.ConvertAll(c => c.ConvertAll(p => new Double3(p.X, 5, p.Y)));
			var all = new List<Double2>();
			contours2.ForEach(all.AddRange);

			int[] quads = Mesher2DLibTess.Tesselate(contours, 4, WindingRule.EvenOdd);
			Assert.Equal(0, quads.Length % 4);
			for (int i = 0; i < quads.Length; i += 4) Assert.Equal(-1, quads[i + 3]);
			Assert.Equal(64 - 4 + 1, Math.Abs(Area(all, quads, 4)), 9);

			// ring of two 64-gons, the hole off centre
			var ring = new List<List<Double2>> { new List<Double2>(), new List<Double2>() };
			for (int i = 0; i < 64; i++)
			{
				double a = i * Math.PI * 2 / 64;
				ring[0].Add(new Double2(3 * Math.Cos(a), 3 * Math.Sin(a)));
				ring[1].Add(new Double2(0.5 + Math.Cos(-a), 0.3 + Math.Sin(-a)));
			}
			all = new List<Double2>(ring[0]); all.AddRange(ring[1]);
			int[] tris = Mesher2DLibTess.Triangulate(ring, WindingRule.NonZero);
			Assert.Equal(128 * 3, tris.Length);
			Assert.Equal(32 * Math.Sin(Math.PI * 2 / 64) * (9 - 1), Area(all, tris, 3), 9);
		}

		[Fact]
		public void MeshIntersectFindsTheNearestHitAmongThreadedParts()
		{
			// 30000 parallel triangles one unit apart along z; more than 20000 are split over pool jobs
			int n = 30000;
			var vertices = new Vector3[n * 3];
			var indices = new int[n * 3];
			for (int i = 0; i < n; i++)
			{
				vertices[i * 3] = new Vector3(-1, -1, i);
				vertices[i * 3 + 1] = new Vector3(1, -1, i);
				vertices[i * 3 + 2] = new Vector3(0, 1, i);
				indices[i * 3] = i * 3; indices[i * 3 + 1] = i * 3 + 1; indices[i * 3 + 2] = i * 3 + 2;
			}
			float dist = float.MaxValue;
			Assert.True(MeshIntersect.Intersects(vertices, indices, new Vector3(0, 0, -2), new Vector3(0, 0, 25000.5f), ref dist, out int faceid));
			Assert.Equal(25000, faceid);
			Assert.Equal(0.25f, dist, 3);

			Assert.True(MeshIntersect.Intersects(vertices, indices, new Vector3(0, 0, 1), new Vector3(0, 0, 29990.5f), out MeshIntersect.IntersectInfo[] infos));
			Assert.Equal(9, infos.Length);
		}
	}
}
