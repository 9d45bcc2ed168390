using Calbedex.Shared.Geometry2D;
using Calbedex.Shared.Geometry3D;
using LibTessDotNet;
using System.Collections.Generic;
using System.Linq;

namespace VConfigData.Graphics3D.GeoTools
{
    /// <summary>
    /// The library contains a more optimized engine for mass production. This engine provides a simpler version allowing to experiment with non-combined extrusions. These can be used f.i. to create hollow floors or other objects that do not benefit from the combined engine.
    /// </summary>
    public static class SimpleExtrusionEngine 
    {
        /// <summary>
        /// Create an extruded mesh from a profile. Also works with profiles with voids
        /// </summary>
        /// <param name="profilePoints">List of points, defining the horizontal profile shape. Should be ordered clockwise. The points are shared, making the extrusion watertight. </param>
        /// <param name="profileVoids">List of points with voids, must be clockwise and must lie inside the profile. </param>
        /// <param name="transformations">List of transformations, defining the vertical shape. Also it can rotate around the Z axis, so force all transformations to be skewY=0</param>
        public static QuadMesh Extrude(List<Double3> profilePoints, List<List<Double3>> profileVoids, List<Double4x4> transformations)
        {
            if (profilePoints == null || (profilePoints.Count<3)) return null;
            // Callers must pass an empty list rather than null when there are no voids.
            if (profileVoids == null) return null;
            if (profileVoids.Count > 0)
            {
                Double2 min = new Double2(double.MaxValue, double.MaxValue);
                Double2 max = new Double2(double.MinValue, double.MinValue);

                foreach (var p in profilePoints)
                {
                    max.X = System.Math.Max(max.X, p.X);
                    max.Y = System.Math.Max(max.Y, p.Y);
                    min.X = System.Math.Min(min.X, p.X);
                    min.Y = System.Math.Min(min.Y, p.Y);
                }

                double delta = .0000000001;

                List<List<Double3>> newProfileVoids = new List<List<Double3>>();

                //filter all holes that are fully outside the bbox of the main shape
                foreach(var pv in profileVoids)
                {
                    // Voids with fewer than 3 points are dropped, so they add no vertices or
                    // faces.
                    if (pv.Count < 3) continue;
                    // A void is kept only if every point lies within the outline's bounding box,
                    // widened by delta.
                    if (pv.All(p => min.X <= p.X + delta && p.X - delta <= max.X && min.Y <= p.Y + delta && p.Y - delta <= max.Y))
                    {
                        newProfileVoids.Add(pv);
                    }
                    
                }

                profileVoids = newProfileVoids;
            }

            QuadMesh mesh = new QuadMesh();
            // This is the number of vertices added per step, covering the outline plus all kept
            // voids.
            int profileArrayVertexCount = profilePoints.Count + profileVoids.Select(v=>v.Count).Sum();
            int stepCount = transformations.Count;

            for (int i = 0; i < stepCount; i++)
            {
                var transformation = transformations[i];
                //create rings for every step, except the last, which needs only vertices to extend the last ring
                if (i < stepCount - 1)
                {
                    AddOneRing(profilePoints, profileArrayVertexCount, transformation, mesh);
                    foreach (var profileVoid in profileVoids)
                    {
                        AddOneRing(profileVoid, profileArrayVertexCount, transformation, mesh);
                    }
                }
                else
                {
                    // The last step adds no faces of its own, because the previous step's ring
                    // faces already reference these vertices.
                    AddOneRingVertices(profilePoints, transformation, mesh);
                    foreach (var profileVoid in profileVoids)
                    {
                        AddOneRingVertices(profileVoid, transformation, mesh);
                    }
                }
            }

            //do triangulation
            List<List<Double3>> verticesForTesselation = new List<List<Double3>>();
            verticesForTesselation.Add(profilePoints);
            verticesForTesselation.AddRange(profileVoids);

            // Polygons of up to 4 corners come back as groups of four indices; -1 in the fourth
            // slot marks a triangle.
            int[] triangles = Mesher2DLibTess.Tesselate(verticesForTesselation, 4, WindingRule.EvenOdd);
            // Tessellation indices count from the first step's vertices. This offset moves them to
            // the last step's block, e.g. 10 vertices per step and 3 steps gives 20.
            int secondLayerStart = profileArrayVertexCount * (stepCount - 1);

            List<int[]> Faces = new List<int[]>();

            for (int i = 0; i < triangles.Length - 3; i += 4)
            {
                if (triangles[i + 3] == -1)
                {
                    //triangle, the winding is reversed
                    mesh.AddFace(triangles[i], triangles[i + 2], triangles[i + 1]);

                    //and do the same on the other level in reverse order
                    mesh.AddFace(triangles[i] + secondLayerStart, triangles[i + 1] + secondLayerStart, triangles[i + 2] + secondLayerStart);
                }
                else
                {
                    //quad
                    mesh.AddFace(triangles[i], triangles[i + 3], triangles[i + 2], triangles[i + 1]);

                    //and do the same on the other level in reverse order
                    mesh.AddFace(triangles[i] + secondLayerStart, triangles[i + 1] + secondLayerStart, triangles[i + 2] + secondLayerStart, triangles[i + 3] + secondLayerStart);
                }
            }

            // Null is returned when no face was produced.
            if (mesh.FaceCount <= 0) return null;

            return mesh;
        }

        private static void AddOneRingVertices(List<Double3> points, Double4x4 transformation, QuadMesh target)
        {
            foreach (var point in points)
            {
                target.AddVertex(transformation.TransformCoordinate(point));
            }
        }

        private static void AddOneRing(List<Double3> points, int profilePointsPerStep, Double4x4 transformation, QuadMesh target)
        {
            int ringOffset_00 = target.VertexCount;

            AddOneRingVertices(points, transformation, target);

            for (int ringIter = 0; ringIter < points.Count; ringIter++)
            {
                int v00 = ringOffset_00 + ringIter;
                // The modulo closes the ring by joining the last point to the first.
                int v01 = ringOffset_00 + (ringIter + 1) % points.Count;
                // Each step appends exactly profilePointsPerStep vertices in the same order
                // (outline, then each void), so adding it gives the same point in the next step's
                // ring. With a 6-point outline and one 4-point void, index 7 links to 17.
                int v11 = v01 + profilePointsPerStep;
                int v10 = v00 + profilePointsPerStep;

                target.AddFace(v10, v00, v01, v11);
            }

            return;
        }
    }
}
