using System.Collections.Generic;
using Calbedex.Shared.Geometry2D;
using LibTessDotNet;

namespace VConfig.Shared
{
    /// <summary>
    /// Triangulates a simple polygon.
    /// </summary>
    public class Mesher2D
    {
        /// <summary>
        /// Returns three indices into polygon per triangle, wound against the polygon (a counterclockwise outline gives
        /// clockwise triangles: the cap that faces back along an extrusion).
        /// </summary>
        public int[] CreateMesh(Double2[] polygon)
        {
            // the tessellator winds the triangles like the outline: turn each one around
            int[] result = Mesher2DLibTess.Triangulate(new List<List<Double2>> { new List<Double2>(polygon) }, WindingRule.NonZero);
            for (int i = 0; i < result.Length; i += 3)
            {
                int b = result[i + 1];
                result[i + 1] = result[i + 2];
                result[i + 2] = b;
            }
            return result;
        }
    }
}
