using Calbedex.Shared.Geometry2D;
using Calbedex.Shared.Geometry3D;

namespace VConfigData
{
	/// <summary>
	/// Conversions between SlimDX's single precision types and the shared double precision geometry types.
	/// </summary>
	public static class SharedGeometryExtensions
	{
		public static Double3 ToDouble3(this SlimDX.Vector3 v)
		{
			return new Double3(v.X, v.Y, v.Z);
		}

		public static SlimDX.Vector3 ToVector3(this Double3 v)
		{
			return new SlimDX.Vector3((float)v.X, (float)v.Y, (float)v.Z);
		}

		public static Double2 ToDouble2(this SlimDX.Vector2 v)
		{
			return new Double2(v.X, v.Y);
		}

		public static Double4x4 ToDouble4x4(this SlimDX.Matrix m)
		{
			return new Double4x4
			{
				M11 = m.M11, M12 = m.M12, M13 = m.M13, M14 = m.M14,
				M21 = m.M21, M22 = m.M22, M23 = m.M23, M24 = m.M24,
				M31 = m.M31, M32 = m.M32, M33 = m.M33, M34 = m.M34,
				M41 = m.M41, M42 = m.M42, M43 = m.M43, M44 = m.M44,
			};
		}
	}
}
