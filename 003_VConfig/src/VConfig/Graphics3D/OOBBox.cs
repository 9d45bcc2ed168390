using System;

namespace VConfig.Graphics3D
{
    /// <summary>
    /// Separating axis test for two transformed boxes. TestAxis reads the static fields that
    /// Intersect fills, so it is only meaningful during an Intersect call.
    /// </summary>
    public class OOBBox
    {
        #region Private variables
        private static SlimDX.Vector3 a;
        private static SlimDX.Vector3 b;
        private static SlimDX.Vector3 Rax;
        private static SlimDX.Vector3 Ray;
        private static SlimDX.Vector3 Raz;
        private static SlimDX.Vector3 Rbx;
        private static SlimDX.Vector3 Rby;
        private static SlimDX.Vector3 Rbz;
        private static SlimDX.Vector3 d;
        #endregion

        public static bool TestAxis(SlimDX.Vector3 axis)
        {
            // A near-zero axis comes from crossing near-parallel edges. It cannot separate
            // anything, so it counts as overlapping.
            if (axis.Length() < 0.0000001f)
            {
                // cross product of near-parallel vectors, we're allowing them through to the expensive test below
                return true;
            }

            axis.Normalize();
            // The projected radius of box a is each half-extent times the absolute cosine to that
            // box axis. Rax etc. carry the matrix scale, so a and b stay in local units.
            float dAx = a.X * (float)Math.Abs(SlimDX.Vector3.Dot(axis, Rax)) +
                      a.Y * (float)Math.Abs(SlimDX.Vector3.Dot(axis, Ray)) +
                      a.Z * (float)Math.Abs(SlimDX.Vector3.Dot(axis, Raz));
            float dBx = b.X * (float)Math.Abs(SlimDX.Vector3.Dot(axis, Rbx)) +
                      b.Y * (float)Math.Abs(SlimDX.Vector3.Dot(axis, Rby)) +
                      b.Z * (float)Math.Abs(SlimDX.Vector3.Dot(axis, Rbz));
            // Separated only if the radii sum is strictly less than the center distance along the
            // axis, e.g. radii 1 and 2 with distance 4. Touching counts as overlap.
            if (dAx + dBx < (float)Math.Abs(SlimDX.Vector3.Dot(d, axis)))
            {
                // no collision along this axis
                return false;
            }
            return true;
        }

        public static bool Intersect(AABBox bb1, SlimDX.Matrix bb1_transform, AABBox bb2, SlimDX.Matrix bb2_transform)
        {
            return Intersect(bb1.min, bb1.max, bb1_transform, bb2.min, bb2.max, bb2_transform);
        }

        /// <summary>
        /// Checks if there's an overlap between two boxes. The first box is defined as transform the a_mat * (a_min_corner, a_max_corner).
        /// The second box is defined as transform b_mat * (b_min_corner, b_max_corner). An overlap means there's a venn digram between the two boxes.
        /// http://www.geometrictools.com/Wm5/Wm5IntrOrientedBox3OrientedBox3.cpp uses a similar algorithm.
        /// </summary>
        /// <param name="a_min_corner">The lower corner of the first box.</param>
        /// <param name="a_max_corner">The higher corner of the first box.</param>
        /// <param name="a_mat">The transform of the first box.</param>
        /// <param name="b_min_corner">The lower corner of the second box.</param>
        /// <param name="b_max_corner">The higher  corner of the second box.</param>
        /// <param name="b_mat">The transform of the second box.</param>
        /// <returns>True if there's an overlap, False otherwise.</returns>
        public static bool Intersect(SlimDX.Vector3 a_min_corner, SlimDX.Vector3 a_max_corner, SlimDX.Matrix a_mat, SlimDX.Vector3 b_min_corner, SlimDX.Vector3 b_max_corner, SlimDX.Matrix b_mat)
        {
            // The extent of a and b, this gives the dimensions of a and b
            // without taking into account their orientation/rotation.
            // Set the reference frame to have the center of b as the origin.
            SlimDX.Vector3 ext_a = a_max_corner - a_min_corner;
            // a holds half-extents, t_a the local center, and ca that center after a_mat. The same
            // steps are repeated for b.
            a = SlimDX.Vector3.Multiply(ext_a, 0.5f);
            SlimDX.Vector3 t_a = SlimDX.Vector3.Multiply(ext_a, 0.5f) + a_min_corner;
            SlimDX.Vector3 ca = SlimDX.Vector3.TransformCoordinate(t_a, a_mat);
            SlimDX.Vector3 ext_b = b_max_corner - b_min_corner;
            b = SlimDX.Vector3.Multiply(ext_b, 0.5f);
            SlimDX.Vector3 t_b = SlimDX.Vector3.Multiply(ext_b, 0.5f) + b_min_corner;
            SlimDX.Vector3 cb = SlimDX.Vector3.TransformCoordinate(t_b, b_mat);
            Rbx = SlimDX.Vector3.TransformNormal(new SlimDX.Vector3(1f, 0f, 0f), b_mat);
            Rby = SlimDX.Vector3.TransformNormal(new SlimDX.Vector3(0f, 1f, 0f), b_mat);
            Rbz = SlimDX.Vector3.TransformNormal(new SlimDX.Vector3(0f, 0f, 1f), b_mat);
            Rax = SlimDX.Vector3.TransformNormal(new SlimDX.Vector3(1f, 0f, 0f), a_mat);
            Ray = SlimDX.Vector3.TransformNormal(new SlimDX.Vector3(0f, 1f, 0f), a_mat);
            Raz = SlimDX.Vector3.TransformNormal(new SlimDX.Vector3(0f, 0f, 1f), a_mat);
            d = ca - cb;

            // All the axes that needs to be checked are based on a.x,a.y,a.z,b.x,b.y,b.z,
            // cross(a.x,b.x),cross(a.x,b.y),cross(a.x,b.z),cross(a.y,b.x),cross(a.y,b.y),
            // cross(a.y,b.z),cross(a.z,b.x),cross(a.z,b.y),cross(a.z,b.z).
            // We've represented a.x,a.y,a.z,b.x,b.y,b.z in Rax,Ray,Raz,Rbx,Rby,Rbz.
            if (!TestAxis(Rax)) return false;
            if (!TestAxis(Ray)) return false;
            if (!TestAxis(Raz)) return false;

            if (!TestAxis(Rbx)) return false;
            if (!TestAxis(Rby)) return false;
            if (!TestAxis(Rbz)) return false;

            if (!TestAxis(SlimDX.Vector3.Cross(Rax, Rbx))) return false;
            if (!TestAxis(SlimDX.Vector3.Cross(Rax, Rby))) return false;
            if (!TestAxis(SlimDX.Vector3.Cross(Rax, Rbz))) return false;

            if (!TestAxis(SlimDX.Vector3.Cross(Ray, Rbx))) return false;
            if (!TestAxis(SlimDX.Vector3.Cross(Ray, Rby))) return false;
            if (!TestAxis(SlimDX.Vector3.Cross(Ray, Rbz))) return false;

            if (!TestAxis(SlimDX.Vector3.Cross(Raz, Rbx))) return false;
            if (!TestAxis(SlimDX.Vector3.Cross(Raz, Rby))) return false;
            if (!TestAxis(SlimDX.Vector3.Cross(Raz, Rbz))) return false;
            return true;
        }
    }
}
