using System;
using SlimDX;

namespace Calbedex.Graphics3D
{
	public static class Algo3D
	{
		/// <summary>
		/// Closest points of the lines o1 + u*d1 and o2 + v*d2: gives u and v; false (u = v = 0) for parallel lines.
		/// </summary>
		public static bool RayRayISect(Vector3 o1, Vector3 d1, Vector3 o2, Vector3 d2, out float u, out float v)
		{
			Vector3 w = o1 - o2;
			float a = Vector3.Dot(d1, d1);
			float b = Vector3.Dot(d1, d2);
			float c = Vector3.Dot(d2, d2);
			float d = Vector3.Dot(d1, w);
			float e = Vector3.Dot(d2, w);
			float den = a * c - b * b;
			if (Math.Abs(den) < 1e-9f * Math.Max(1f, a * c))
			{
				u = v = 0;
				return false;
			}
			u = (b * e - c * d) / den;
			v = (a * e - b * d) / den;
			return true;
		}
	}
}
