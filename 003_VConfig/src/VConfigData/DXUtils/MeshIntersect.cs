/*
 * Tests a ray against an indexed triangle mesh on the CPU using the Möller–Trumbore test, where
 * face a uses Indices[3a], Indices[3a+1] and Indices[3a+2]. Static entry points wrap the arrays in
 * an instance whose private Intersects normalizes the ray direction. It then scans all faces in
 * one pass or splits them into chunks run as ThreadPoolHelper jobs and merges the results. One
 * form finds the nearest hit within a distance limit and reports its face; the other returns every
 * hit in front of the origin. Distances come back in units of the original direction vector's
 * length.
 */
using SlimDX;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using VConfigData.Util;

namespace VConfigData.DXUtils
{
    public class MeshIntersect
    {
        private MeshIntersect(Vector3[] vertices, int[] indices)
        {
            this.Vertices = vertices;
            this.Indices = indices;
        }

        /// <summary>
        /// Scans faces min..max-1 with a normalized direction. dist is both the range limit on
        /// entry and the nearest hit distance on exit, since only hits strictly closer than it are
        /// accepted. Returns that face's index, or -1 if none was accepted. Triangles are not
        /// culled by winding, because a negative determinant is still used.
        /// </summary>
        private int IntersectSubSet(Vector3 raydir, Vector3 rayorig, int min, int max, ref float dist)
        {
            int id = -1;
            for (int a = min; a < max; a++)
            {
                Vector3 v0 = Vertices[Indices[a * 3]];
                Vector3 edge1 = Vertices[Indices[a * 3 + 1]];
                edge1.X -= v0.X;
                edge1.Y -= v0.Y;
                edge1.Z -= v0.Z;
                Vector3 edge2 = Vertices[Indices[a * 3 + 2]];
                edge2.X -= v0.X;
                edge2.Y -= v0.Y;
                edge2.Z -= v0.Z;
                float pm0 = raydir.Y * edge2.Z - raydir.Z * edge2.Y;
                float pm1 = raydir.Z * edge2.X - raydir.X * edge2.Z;
                float pm2 = raydir.X * edge2.Y - raydir.Y * edge2.X;
                float det = pm0 * edge1.X + pm1 * edge1.Y + pm2 * edge1.Z;

                // A zero determinant means the ray lies parallel to the triangle's plane.
                if (det != 0)
                {
                    float inv_det = 1f / det;
                    float t0 = rayorig.X - v0.X;
                    float t1 = rayorig.Y - v0.Y;
                    float t2 = rayorig.Z - v0.Z;
                    float u = inv_det * (t0 * pm0 + t1 * pm1 + t2 * pm2);

                    // u and v are barycentric coordinates; the hit lies inside only when both are
                    // non-negative and their sum is at most 1.
                    if (u >= 0 && u <= 1)
                    {
                        float qm0 = t1 * edge1.Z - t2 * edge1.Y;
                        float qm1 = t2 * edge1.X - t0 * edge1.Z;
                        float qm2 = t0 * edge1.Y - t1 * edge1.X;
                        float v = inv_det * (raydir.X * qm0 + raydir.Y * qm1 + raydir.Z * qm2);

                        if (v >= 0 && u + v <= 1)
                        {
                            float d = inv_det * (edge2.X * qm0 + edge2.Y * qm1 + edge2.Z * qm2);

                            // d is the distance along the ray; negative values lie behind the
                            // origin.
                            if (d >= 0 && d < dist)
                            {
                                dist = d;
                                id = a;
                            }
                        }
                    }
                }
            }
            return id;
        }

        /// <summary>
        /// Same test as above but without a range limit, collecting every hit in the subset in face
        /// order.
        /// </summary>
        private List<IntersectInfo> IntersectSubSet(Vector3 raydir, Vector3 rayorig, int min, int max)
        {
            List<IntersectInfo> infos = new List<IntersectInfo>();
            for (int a = min; a < max; a++)
            {
                Vector3 v0 = Vertices[Indices[a * 3]];
                Vector3 edge1 = Vertices[Indices[a * 3 + 1]];
                edge1.X -= v0.X;
                edge1.Y -= v0.Y;
                edge1.Z -= v0.Z;
                Vector3 edge2 = Vertices[Indices[a * 3 + 2]];
                edge2.X -= v0.X;
                edge2.Y -= v0.Y;
                edge2.Z -= v0.Z;
                float pm0 = raydir.Y * edge2.Z - raydir.Z * edge2.Y;
                float pm1 = raydir.Z * edge2.X - raydir.X * edge2.Z;
                float pm2 = raydir.X * edge2.Y - raydir.Y * edge2.X;
                float det = pm0 * edge1.X + pm1 * edge1.Y + pm2 * edge1.Z;

                if (det != 0)
                {
                    float inv_det = 1f / det;
                    float t0 = rayorig.X - v0.X;
                    float t1 = rayorig.Y - v0.Y;
                    float t2 = rayorig.Z - v0.Z;
                    float u = inv_det * (t0 * pm0 + t1 * pm1 + t2 * pm2);

                    if (u >= 0 && u <= 1)
                    {
                        float qm0 = t1 * edge1.Z - t2 * edge1.Y;
                        float qm1 = t2 * edge1.X - t0 * edge1.Z;
                        float qm2 = t0 * edge1.Y - t1 * edge1.X;
                        float v = inv_det * (raydir.X * qm0 + raydir.Y * qm1 + raydir.Z * qm2);

                        if (v >= 0 && u + v <= 1)
                        {
                            float d = inv_det * (edge2.X * qm0 + edge2.Y * qm1 + edge2.Z * qm2);

                            if (d >= 0)
                            {
                                infos.Add(new IntersectInfo() { Dist = d, Id = a});
                            }
                        }
                    }
                }
            }
            return infos;
        }

        /// <summary>
        /// Same as the next overload but the face index is discarded.
        /// </summary>
        public static bool Intersects(Vector3[] vertices, int[] indices, Vector3 raydir, Vector3 rayorig, ref float dist, bool allowthreads = true)
        {
            MeshIntersect mi = new MeshIntersect(vertices, indices);
            int faceid;
            return mi.Intersects(raydir, rayorig, ref dist, out faceid, allowthreads);
        }

        public static bool Intersects(Vector3[] vertices, int[] indices, Vector3 raydir, Vector3 rayorig, ref float dist, out int faceid, bool allowthreads = true)
        {
            MeshIntersect mi = new MeshIntersect(vertices, indices);
            return mi.Intersects(raydir, rayorig, ref dist, out faceid, allowthreads);
        }

        public static bool Intersects(Vector3[] vertices, int[] indices, Vector3 raydir, Vector3 rayorig, out IntersectInfo[] infos, bool allowthreads = true)
        {
            MeshIntersect mi = new MeshIntersect(vertices, indices);
            return mi.Intersects(raydir, rayorig, out infos, allowthreads);
        }

        /// <summary>
        /// Scaling distorig by the direction length turns it into a distance along the normalized
        /// ray, and dividing by len converts back. Example: a direction of length 2 and distorig 10
        /// give a 20-unit limit; a hit at 6 sets distorig to 3. distorig changes only on a hit.
        /// Below 20000 faces, or without threads, a single pass is used.
        /// </summary>
        private bool Intersects(Vector3 raydir, Vector3 rayorig, ref float distorig, out int faceid, bool allowthreads = true)
        {
            float len = raydir.Length();
            raydir /= len;
            float dist = distorig * len;
            int count = 20000;
            if (!allowthreads || this.Indices.Length / 3 < count)
            {
                faceid = IntersectSubSet(raydir, rayorig, 0, Indices.Length / 3, ref dist);
                bool intersect = (faceid != -1);
                if (intersect)
                    distorig = dist / len;
                return intersect;
            }

            ThreadPoolHelper tph = new ThreadPoolHelper(false);
            List<IntersectInfo> infos = new List<IntersectInfo>();
            // Each chunk of up to 20000 faces gets its own IntersectInfo seeded with the limit.
            // Because min, max and info are declared inside the loop, each job captures its own
            // copies.
            for (int a = 0; a < Indices.Length / 3; a += count)
            {
                IntersectInfo info = new IntersectInfo() { Id = -1, Dist = dist };
                infos.Add(info);
                int min = a;
                int max = Math.Min(Indices.Length / 3, a + count);
                tph.PushJob(new System.Threading.WaitCallback((object state) =>
                {
                    info.Id = IntersectSubSet(raydir, rayorig, min, max, ref info.Dist);
                }));
            }
            tph.WaitAll(0);
            faceid = -1;
            // Takes the nearest chunk result; faceid is the face number, not an index-array
            // offset.
            foreach (IntersectInfo info in infos)
            {
                if (info.Id >= 0 && info.Dist < dist)
                {
                    dist = info.Dist;
                    distorig = info.Dist / len;
                    faceid = info.Id;
                }
            }
            return (faceid >= 0);
        }

        /// <summary>
        /// Returns all hits in front of the origin, in no particular order when threaded. Chunks
        /// hold 40000 faces, and the result is true when there is at least one hit.
        /// </summary>
        private bool Intersects(Vector3 raydir, Vector3 rayorig, out IntersectInfo[] infos, bool allowthreads = true)
        {
            float len = raydir.Length();
            raydir /= len;
            int count = 40000;
            if (!allowthreads || this.Indices.Length / 3 < count)
            {
                infos = IntersectSubSet(raydir, rayorig, 0, Indices.Length / 3).ToArray();
            }
            else
            {
                ThreadPoolHelper tph = new ThreadPoolHelper(false);
                List<IntersectInfo> parts = new List<IntersectInfo>();
                for (int a = 0; a < Indices.Length / 3; a += count)
                {
                    int min = a;
                    int max = Math.Min(Indices.Length / 3, a + count);
                    tph.PushJob(new System.Threading.WaitCallback((object state) =>
                    {
                        List<IntersectInfo> info = IntersectSubSet(raydir, rayorig, min, max);
                        // Jobs append concurrently, so the shared list is locked.
                        lock (parts)
                        {
                            parts.AddRange(info);
                        }
                    }));
                }
                tph.WaitAll(0);
                infos = parts.ToArray();
            }
            // Distances are converted back into units of the caller's direction vector.
            for (int a = 0; a < infos.Length; a++)
            {
                infos[a].Dist /= len;
            }
            return infos.Length > 0;
        }

        private Vector3[] Vertices;
        private int[] Indices;

        /// <summary>
        /// A class rather than a struct, so each threaded job writes its result into the object
        /// kept in the infos list.
        /// </summary>
        public class IntersectInfo
        {
            public float Dist;
            public int Id;
        }
    }
}
