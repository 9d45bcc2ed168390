using System;
using System.Collections.Generic;
using System.Linq;
using Calbedex.Shared.Geometry2D;
using Calbedex.Shared.Geometry3D;
using VConfigData;
using VConfigData.Graphics2D;
using VConfigData.Graphics3D.GeoTools;
using Xunit;

namespace Tests.Geometry
{
	public class GeometryTests
	{
		static List<Double3> Square(double x0, double size)
		{
			// clockwise seen from +z, as the extrusion wants its profiles
			return new List<Double3> { new Double3(x0, x0, 0), new Double3(x0, x0 + size, 0), new Double3(x0 + size, x0 + size, 0), new Double3(x0 + size, x0, 0) };
		}

		[Fact]
		public void ExtrudeSquareWithHoleGivesClosedConsistentSolid()
		{
			var steps = new List<Double4x4> { Double4x4.CreateTranslation(Double3.Zero), Double4x4.CreateTranslation(new Double3(0, 0, 2)) };
			// the hole turns against the profile, so its walls face the same way as the outer ones
			var hole = Square(1, 2);
			hole.Reverse();
			QuadMesh mesh = SimpleExtrusionEngine.Extrude(Square(0, 4), new List<List<Double3>> { hole }, steps);

			Assert.Equal(16, mesh.VertexCount);
			Assert.Equal(8 + 2 * 8, mesh.FaceCount);
			// only a closed mesh with all faces turned the same way encloses (16 - 4) * 2 from any origin
			Assert.Equal(24, Math.Abs(mesh.VolumeEstimate(Double3.Zero)), 9);
			Assert.Equal(24, Math.Abs(mesh.VolumeEstimate(new Double3(7, -3, 5))), 9);

			// a hole outside the profile's box is dropped; too few points give nothing
			mesh = SimpleExtrusionEngine.Extrude(Square(0, 4), new List<List<Double3>> { Square(10, 1) }, steps);
			Assert.Equal(32, Math.Abs(mesh.VolumeEstimate(Double3.Zero)), 9);
			Assert.Null(SimpleExtrusionEngine.Extrude(Square(0, 4).Take(2).ToList(), new List<List<Double3>>(), steps));
		}

		[Fact]
		public void MercatorRoundTrip()
		{
			var m = SceneGPS.LatLong2Mercator(new Double2(52.37, 4.89));
			Assert.Equal(4.89 / 360 * 40075016.68557849, m.X, 6);
			var back = SceneGPS.Mercator2LatLong(m);
			Assert.Equal(52.37, back.X, 9);
			Assert.Equal(4.89, back.Y, 9);
			Assert.Equal(0, SceneGPS.LatLong2Mercator(new Double2(0, 0)).Y, 6);
		}

		[Fact]
		public void OutlineOfLShapeFollowsTheInnerCorner()
		{
			var geo = new Geometry2D();
			var pts = new[] { new Double2(0, 0), new Double2(4, 0), new Double2(4, 1), new Double2(1, 1), new Double2(1, 4), new Double2(0, 4) };
			for (int i = 0; i < pts.Length; i++)
				geo.Primitives.Add(new Line(pts[i], pts[(i + 1) % pts.Length], 0));

			List<Double2> outline = Geometry2DUtils.GetOutline(geo);
			Assert.Equal(6, outline.Count);
			Assert.Contains(new Double2(1, 1), outline);
		}
	}
}
