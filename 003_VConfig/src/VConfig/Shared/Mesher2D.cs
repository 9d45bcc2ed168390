using System.Collections.Generic;
using Calbedex.Shared.Geometry2D;
using LibTessDotNet;

namespace VConfig.Shared
{
	/// <summary>
	/// Triangulates one closed outline (a profile's cap).
	/// </summary>
	public class Mesher2D
	{
		/// <summary>Triangle indices into the outline's points, turning as the outline turns.</summary>
		public int[] CreateMesh(Double2[] outline)
		{
			return Mesher2DLibTess.Triangulate(new List<List<Double2>> { new List<Double2>(outline) }, WindingRule.NonZero);
		}
	}
}
