using Calbedex.Shared.Geometry3D;

namespace Calbedex
{
	/// <summary>
	/// An axis aligned box in double precision.
	/// </summary>
	public class AABB
	{
		public Double3 Min;
		public Double3 Max;
	}
}
