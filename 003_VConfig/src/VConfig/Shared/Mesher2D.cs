using System.Collections.Generic;
using Calbedex.Shared.Geometry2D;

namespace VConfig.Shared
{
    /// <summary>
    /// Triangulates a simple polygon by ear clipping.
    /// </summary>
    public class Mesher2D
    {
        static double Cross(Double2 a, Double2 b, Double2 c)
        {
            return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        }

        /// <summary>
        /// Returns three indices into polygon per triangle, wound against the polygon (a counterclockwise outline gives
        /// clockwise triangles: the cap that faces back along an extrusion).
        /// </summary>
        public int[] CreateMesh(Double2[] polygon)
        {
            var result = new List<int>();
            var left = new List<int>();
            double area = 0;
            for (int i = 0; i < polygon.Length; i++)
            {
                left.Add(i);
                Double2 p = polygon[i], q = polygon[(i + 1) % polygon.Length];
                area += p.X * q.Y - q.X * p.Y;
            }
            double sign = area < 0 ? -1 : 1;

            int misses = 0;
            for (int i = 0; left.Count > 3 && misses < left.Count; )
            {
                int ia = left[(i + left.Count - 1) % left.Count], ib = left[i % left.Count], ic = left[(i + 1) % left.Count];
                Double2 a = polygon[ia], b = polygon[ib], c = polygon[ic];
                bool ear = Cross(a, b, c) * sign > 0;
                for (int k = 0; ear && k < left.Count; k++)
                {
                    int j = left[k];
                    if (j == ia || j == ib || j == ic) continue;
                    Double2 p = polygon[j];
                    ear = !(Cross(a, b, p) * sign >= 0 && Cross(b, c, p) * sign >= 0 && Cross(c, a, p) * sign >= 0);
                }
                if (ear)
                {
                    result.Add(ia); result.Add(ic); result.Add(ib);
                    left.RemoveAt(i % left.Count);
                    misses = 0;
                }
                else
                {
                    i++;
                    misses++;
                }
                i %= left.Count;
            }
            // what is left is a triangle, or points in a row that no ear can be cut from: fan them
            for (int k = 2; k < left.Count; k++)
            {
                result.Add(left[0]); result.Add(left[k]); result.Add(left[k - 1]);
            }
            return result.ToArray();
        }
    }
}
