using System.Collections.Generic;
using Calbedex.Shared.Geometry2D;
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
		public void TriangulateLeavesTheInnerContourOutAndIndexesAllContoursAsOneList()
		{
			// as a glyph "o": outline 4x4 ccw, inner 2x2 cw, meshed by NonZero
			var contours = new List<List<Double2>> { Square(0, 0, 4, true), Square(1, 1, 2, false) };
			var points = new List<Double2>(contours[0]); points.AddRange(contours[1]);
			int[] tris = Mesher2DLibTess.Triangulate(contours, WindingRule.NonZero);
			Assert.Equal(8 * 3, tris.Length);
			Assert.Equal(12, Area(points, tris, 3), 9);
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
