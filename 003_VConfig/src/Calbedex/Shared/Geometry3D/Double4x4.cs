using System;

namespace Calbedex.Shared.Geometry3D
{
	/// <summary>
	/// Double precision 4x4 matrix, row vector convention (v' = v * M, translation in M41..M43) as SlimDX's Matrix.
	/// </summary>
	public struct Double4x4
	{
		public double M11, M12, M13, M14;
		public double M21, M22, M23, M24;
		public double M31, M32, M33, M34;
		public double M41, M42, M43, M44;

		public static readonly Double4x4 Zero = new Double4x4();

		static Double4x4 Identity
		{
			get { return new Double4x4 { M11 = 1, M22 = 1, M33 = 1, M44 = 1 }; }
		}

		public static Double4x4 CreateRotationY(double angle)
		{
			double c = Math.Cos(angle), s = Math.Sin(angle);
			var m = Identity;
			m.M11 = c; m.M13 = -s;
			m.M31 = s; m.M33 = c;
			return m;
		}

		public static Double4x4 CreateTranslation(Double3 t)
		{
			var m = Identity;
			m.M41 = t.X; m.M42 = t.Y; m.M43 = t.Z;
			return m;
		}

		/// <summary>Transforms the point (x, y, z, 1) and divides by the resulting w.</summary>
		public Double3 TransformCoordinate(Double3 v)
		{
			double x = v.X * M11 + v.Y * M21 + v.Z * M31 + M41;
			double y = v.X * M12 + v.Y * M22 + v.Z * M32 + M42;
			double z = v.X * M13 + v.Y * M23 + v.Z * M33 + M43;
			double w = v.X * M14 + v.Y * M24 + v.Z * M34 + M44;
			return new Double3(x / w, y / w, z / w);
		}

		double[] ToArray()
		{
			return new[] { M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44 };
		}

		static Double4x4 FromArray(double[] a)
		{
			return new Double4x4
			{
				M11 = a[0], M12 = a[1], M13 = a[2], M14 = a[3],
				M21 = a[4], M22 = a[5], M23 = a[6], M24 = a[7],
				M31 = a[8], M32 = a[9], M33 = a[10], M34 = a[11],
				M41 = a[12], M42 = a[13], M43 = a[14], M44 = a[15],
			};
		}

		/// <summary>Inverse by Gauss-Jordan elimination with partial pivoting; a singular matrix gives Zero.</summary>
		public static Double4x4 Invert(Double4x4 m)
		{
			double[] a = m.ToArray();
			double[] inv = Identity.ToArray();
			for (int c = 0; c < 4; c++)
			{
				int p = c;
				for (int r = c + 1; r < 4; r++)
					if (Math.Abs(a[r * 4 + c]) > Math.Abs(a[p * 4 + c])) p = r;
				if (a[p * 4 + c] == 0) return Zero;
				for (int k = 0; k < 4; k++)
				{
					double t = a[c * 4 + k]; a[c * 4 + k] = a[p * 4 + k]; a[p * 4 + k] = t;
					t = inv[c * 4 + k]; inv[c * 4 + k] = inv[p * 4 + k]; inv[p * 4 + k] = t;
				}
				double d = a[c * 4 + c];
				for (int k = 0; k < 4; k++) { a[c * 4 + k] /= d; inv[c * 4 + k] /= d; }
				for (int r = 0; r < 4; r++)
				{
					if (r == c) continue;
					double f = a[r * 4 + c];
					for (int k = 0; k < 4; k++) { a[r * 4 + k] -= f * a[c * 4 + k]; inv[r * 4 + k] -= f * inv[c * 4 + k]; }
				}
			}
			return FromArray(inv);
		}
	}
}
