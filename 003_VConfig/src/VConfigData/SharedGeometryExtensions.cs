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
	}
}
