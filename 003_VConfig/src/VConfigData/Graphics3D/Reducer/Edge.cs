/*
 * Classifies a mesh edge by the triangles that share it, so that the quadric metric can decide
 * which extra constraint quadrics its endpoints get. GetEdgeType checks four things in order: a
 * single triangle, a change of surface id, fewer than two usable normals, and then the largest
 * fold between any two unit face normals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Calbedex.Shared.Geometry3D;

namespace VConfigData.Graphics3D.Reducer
{
    public class Edge : Pair
    {
        public enum EdgeType { NORMAL, DISCONTINUITY, SHARP, SURFACECHANGE };

        private List<Triangle> triangles;

        public Edge(Vertex v1, Vertex v2) : base(v1, v2)
        {
            triangles = new List<Triangle>();
        }

        public EdgeType GetEdgeType(out double sharpEdgeWeight)
        {
            // The weight stays 1 for every result except SHARP, whose weight is computed below. An
            // edge with no triangles falls through to NORMAL.
            sharpEdgeWeight = 1.0;
            if (triangles.Count == 1)
            {
                return EdgeType.DISCONTINUITY;
            }
            if (triangles.Count>0)
            {
                List<Double3> n = new List<Double3>(triangles.Count);
                int surface = triangles.First().GetSurface();
                foreach (Triangle t in triangles)
                {
                    if (!t.IsDegenerated())
                    {
                        Double3 normal = t.Normal();
                        if (normal.Length()>1.0E-8f)
                        {
                            n.Add(Double3.Normalize(normal));
                        }
                    }
                    // This returns at the first triangle whose surface id differs from the first
                    // triangle's, before all normals are collected.
                    if (surface != t.GetSurface())
                    {
                        return EdgeType.SURFACECHANGE;
                    }
                }
                if (n.Count < 2)
                {
                    return EdgeType.DISCONTINUITY;
                }
                sharpEdgeWeight = -1.0;
                for (int i=0; i<n.Count; ++i)
                {
                    for (int j=i+1; j<n.Count; ++j)
                    {
                        sharpEdgeWeight = Math.Max(sharpEdgeWeight, -Double3.Dot(n[i], n[j]));
                    }
                }
                // Only a -dot above 0.1 gives SHARP. For example, faces at 90° give 0, then
                // (0-0.1)*1.1 = -0.11, which is clamped to 0, so the edge is NORMAL. Opposite
                // normals give 1, then 0.9*1.1 = 0.99, so the edge is SHARP.
                sharpEdgeWeight = Math.Max(0, Math.Min((sharpEdgeWeight - 0.1f) * 1.1f, 1));

                if (sharpEdgeWeight > 0)
                {
                    return EdgeType.SHARP;
                }
            }
            return EdgeType.NORMAL;
        }

        public List<Triangle> Triangles { get { return triangles; } }
    }
}
