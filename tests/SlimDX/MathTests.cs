using System;
using SlimDX;
using Xunit;

namespace Tests.SlimDXMath
{
	public class MathTests
	{
		static void Near(Vector3 expected, Vector3 actual)
		{
			Assert.True((expected - actual).Length() < 1e-4f, "expected " + expected + ", got " + actual);
		}

		[Fact]
		public void RotationTranslationAndInverse()
		{
			// Row vectors: the point is turned first, then moved; a quarter turn about Y takes +X to -Z.
			Matrix m = Matrix.RotationY((float)Math.PI / 2) * Matrix.Translation(1, 2, 3);
			Near(new Vector3(1, 2, 2), Vector3.TransformCoordinate(new Vector3(1, 0, 0), m));
			Near(new Vector3(1, 0, 0), Vector3.TransformCoordinate(new Vector3(1, 2, 2), Matrix.Invert(m)));
			Near(new Vector3(0, 0, -1), Vector3.TransformNormal(new Vector3(1, 0, 0), m));
			Quaternion q = Quaternion.RotationMatrix(Matrix.RotationY(0.5f));
			Near(new Vector3(0, 1, 0), Vector3.Normalize(q.Axis));
			Assert.Equal(0.5f, q.Angle, 4);
		}

		[Fact]
		public void ProjectionAndPlaneIntersection()
		{
			// Eye at z=5 looking at the origin, 90 degree field of view, near 1, far 100: x/w = 1/5, depth = (500-100)/99/5.
			Matrix vp = Matrix.LookAtRH(new Vector3(0, 0, 5), Vector3.Zero, Vector3.UnitY) * Matrix.PerspectiveFovRH((float)Math.PI / 2, 1, 1, 100);
			Near(new Vector3(0.2f, 0, 80f / 99), Vector3.TransformCoordinate(new Vector3(1, 0, 0), vp));
			Near(new Vector3(0, 0, 0), Vector3.TransformCoordinate(new Vector3(0, 0, 4), vp));
			Near(new Vector3(0, 0, 1), Vector3.TransformCoordinate(new Vector3(0, 0, -95), vp));

			// The plane y = 1 from three points; the line through (2,0,3) and (2,4,3) meets it at (2,1,3); a line along X never does.
			Plane p = new Plane(new Vector3(0, 1, 0), new Vector3(1, 1, 0), new Vector3(0, 1, 1));
			Assert.True(Plane.Intersects(p, new Vector3(2, 0, 3), new Vector3(2, 4, 3), out Vector3 hit));
			Near(new Vector3(2, 1, 3), hit);
			Assert.False(Plane.Intersects(p, Vector3.Zero, Vector3.UnitX, out hit));
			// Moved up by 2 it holds y = 3.
			Assert.Equal(0, Plane.DotCoordinate(Plane.Transform(p, Matrix.Translation(0, 2, 0)), new Vector3(5, 3, 7)), 4);
		}
	}
}
