/*
 * Scores vertex-pair contractions with summed plane quadrics. InitErrorMeasurements gives each
 * vertex the sum of its triangles' plane quadrics. InitPair then adds quadrics for discontinuous,
 * sharp or surface-change edges, using planes through the edge that are perpendicular to the
 * faces. UpdateErrorOnContract adds the two endpoint quadrics, picks a position, adjusts the error
 * and stores the cost and position on the pair. GetBaseVertex then merges the quadrics into
 * Vertex1 and moves it to that position. In memoryless mode, a vertex's quadric is rebuilt from
 * its current triangles instead. The scratch field q is shared by several methods, so calls on one
 * instance must not overlap.
 */
using Calbedex.Shared.Geometry3D;
using System;
using System.Linq;

namespace VConfigData.Graphics3D.Reducer {
    public class QuadricGeoErrorMetric : ErrorMetric {

        /**
     * Simple error measurement that holds just the quadric. 
     *
     */
        protected class AdditiveQuadric : ErrorMeasurement
        {
            /// <summary>
            /// The live quadric. getQ returns this object, so calling Add on the result changes
            /// this vertex's measurement directly.
            /// </summary>
            private Quadric q;

            public AdditiveQuadric(Quadric q)
            {
                this.q = q;
            }

            public void setQ(Quadric q)
            {
                this.q.Set(q);
            }

            public Quadric getQ()
            {
                return q;
            }
        }

        /// <summary>
        /// A factor to normalize the face area when calculating the quadrics.
        /// greater than 1 will have more influence from large faces, while less than 1 will have more influence from small faces.
        /// This feature has not been very well tested, so use it with care (it can be turned off by setting to 0).
        /// </summary>
        public float FaceNormalizing { get; set; }

        /// <summary>
        /// Exposed through Memoryless. When true, the contractor rebuilds quadrics after each
        /// contraction instead of relying on the accumulated sums.
        /// </summary>
        private bool memoryLess;
        public override bool Memoryless
        {
            get
            {
                return memoryLess;
            }
        }

        public void SetMemoryless(bool value)
        {
            memoryLess = value;
        }

        /// <summary>
        /// This is used for height maps only. When true, the vertex X and Z coords are ignored, so no error is applied in the horizontal plane.
        /// </summary>
        public bool HeightMapMode { get; set; }

        /// <summary>
        /// This is used for sealing cracks at boundaries of surfaces.
        /// A value of zero means no extra error is applied for crossing a surface boundary, higher values indicate higher error.
        /// </summary>
        public float SurfaceChangeWeight { get; set; }

        /// <summary>
        /// A weight factor given to location constraints.
        /// Recommended are values in the range of 0.01 - 100.
        /// </summary>
        public float DiscontinuityWeight { get; set; }

        /// <summary>
        /// The weight given to when the decimated faces are significantly skewed.
        /// Setting this thigh will result in the optimal placement being nearer to the base vertex,
        /// this helps to prevent long skinny triangle.
        /// Setting is to 0 will turn off this feature.
        /// If this functionality is to be used, a high value such as 1 or 2 is recommended.
        /// </summary>
        public float AntiSkewFactor { get; set; }

        public QuadricGeoErrorMetric()
        {
            // Defaults: surface changes weigh 0.5, boundaries and sharp edges weigh 2, face
            // normals are unit length, and anti-skew is off.
            SurfaceChangeWeight = 0.5f;
            DiscontinuityWeight = 2.0f;
            FaceNormalizing = 1.0f;
            AntiSkewFactor = 0.0f;
            memoryLess = false;
        }

        public override void InitErrorMeasurements(Model model)
        {
            foreach (Triangle t in model.Triangles)
            {
                // One plane quadric per triangle is added to each of its three corners. A corner's
                // first triangle creates its measurement, and later triangles add into it.
                Quadric k = computeK(t);
                foreach (Vertex v in new Vertex[] { t.GetVertexA(), t.GetVertexB(), t.GetVertexC() })
                {
                    if (v.ErrorMeasurement==null)
                    {
                        v.ErrorMeasurement=new AdditiveQuadric(new Quadric(k));
                    }
                    else
                    {
                        ((AdditiveQuadric)v.ErrorMeasurement).getQ().Add(k);
                    }
                }
            }
        }
        
        public override void InitPair(Pair pair)
        {
            if (pair is Edge)
            {
                Edge e = (Edge)pair;

                double sharpEdgeWeight;
                Edge.EdgeType type = e.GetEdgeType(out sharpEdgeWeight);
                
                // With a zero weight, discontinuous and sharp edges get no extra quadric at all,
                // because the surface-change branch below only matches SURFACECHANGE.
                if (DiscontinuityWeight > 0)
                {
                    if (type == Edge.EdgeType.DISCONTINUITY || type == Edge.EdgeType.SHARP)
                    {
                        Quadric edgeQuadric = computeEdgeK(e, HeightMapMode);
                        // sharpEdgeWeight is 1 for discontinuities and between 0 and 1 for sharp
                        // edges. For example, with the default weight 2, a sharp edge of weight
                        // 0.5 is scaled by 1.
                        edgeQuadric.Scale(DiscontinuityWeight * sharpEdgeWeight);
                        ((AdditiveQuadric)pair.Vertex1.ErrorMeasurement).getQ().Add(edgeQuadric);
                        // Flagging both ends makes later memoryless rebuilds add the edge quadrics
                        // around them again.
                        pair.Vertex1.BoundaryEdges = true;
                        ((AdditiveQuadric)pair.Vertex2.ErrorMeasurement).getQ().Add(edgeQuadric);
                        pair.Vertex2.BoundaryEdges = true;
                        return;
                    }
                }
                if (SurfaceChangeWeight > 0 && type == Edge.EdgeType.SURFACECHANGE)
                {
                    q.Clear();
                    // Each triangle's share is divided by the triangle count; for example, weight
                    // 0.5 on an edge with two triangles gives 0.25 each. q is the shared scratch
                    // quadric, so it is cleared first.
                    float scale = SurfaceChangeWeight / (float)e.Triangles.Count;
                    foreach (Triangle t in e.Triangles)
                    {
                        Quadric surfaceQuadric = computeEdgeK(e, t, HeightMapMode);
                        surfaceQuadric.Scale(scale);
                        q.Add(surfaceQuadric);
                    }
                    ((AdditiveQuadric)pair.Vertex1.ErrorMeasurement).getQ().Add(q);
                    pair.Vertex1.BoundaryEdges = true;
                    ((AdditiveQuadric)pair.Vertex2.ErrorMeasurement).getQ().Add(q);
                    pair.Vertex2.BoundaryEdges = true;
                }
            }
        }

        public override void UpdateErrorMeasurement(Vertex vertex)
        {
            // Rebuilds from scratch: only the face quadrics of the vertex's current triangles are
            // used, and earlier accumulation is discarded.
            q.Clear();

            foreach (Triangle t in vertex.Triangles)
            {
                q.Add(computeK(t));
            }

            // Edge quadrics are added again only for flagged vertices, with the same weighting as
            // InitPair.
            if (vertex.BoundaryEdges)
            {
                bool normal = true;
                foreach(Pair pair in vertex.Pairs)
                {
                    if (pair is Edge)
                    {
                        Edge e = (Edge)pair;
                        double sharpEdgeWeight;
                        Edge.EdgeType type = e.GetEdgeType(out sharpEdgeWeight);

                        if (DiscontinuityWeight > 0)
                        {
                            if (type == Edge.EdgeType.DISCONTINUITY || type == Edge.EdgeType.SHARP)
                            {
                                normal = false;
                                Quadric edgeQuadric = computeEdgeK(e, HeightMapMode);
                                edgeQuadric.Scale(DiscontinuityWeight * sharpEdgeWeight);
                                q.Add(edgeQuadric);
                                continue;
                            }
                        }
                        if (SurfaceChangeWeight > 0 && type == Edge.EdgeType.SURFACECHANGE)
                        {
                            normal = false;
                            float scale = SurfaceChangeWeight / (float)e.Triangles.Count;
                            foreach(Triangle t in e.Triangles)
                            {
                                Quadric surfaceQuadric = computeEdgeK(e, t, HeightMapMode);
                                surfaceQuadric.Scale(scale);
                                q.Add(surfaceQuadric);
                            }
                        }
                    }
                }
                
                // No adjacent edge still needs a constraint, so the flag is cleared and later
                // rebuilds skip the edge scan.
                if (normal)
                {
                    vertex.BoundaryEdges = false;
                }
            }

            // A new measurement object replaces the old one rather than being added into it.
            vertex.ErrorMeasurement = new AdditiveQuadric(new Quadric(q));
        }

        private Quadric computeK(Triangle t)
        {
            Double3 X1 = t.GetVertexA().Coordinate;
            Double3 X2 = t.GetVertexB().Coordinate;
            Double3 X3 = t.GetVertexC().Coordinate;

            Double3 d1 = X2 - X1;
            Double3 d2 = X3 - X1;

            // n is perpendicular to the face and its length is twice the face area. A zero-area
            // face leaves all four coefficients at 0.
            Double3 n = Double3.Cross(d1, d2);

            if (n.Length() != 0)
            {
                // FaceNormalizing 1 gives every face equal weight, and 0 keeps the raw normal, so
                // larger faces weigh more. Any other value f scales the length L to L^(1-f). For
                // example, f = 0.5 and L = 4 give a factor of 16^-0.25 = 0.5, so the length
                // becomes 2.
                if (FaceNormalizing == 1)
                {
                    n.Normalize();
                }
                else if (FaceNormalizing != 0)
                {
                    double fac = n.X * n.X + n.Y * n.Y + n.Z * n.Z;
                    fac = Math.Pow(fac, -0.5 * FaceNormalizing);
                    n = n *= fac;
                }
            }

            double a = n.X;
            double b = n.Y;
            double c = n.Z;
            // d makes the plane a·x + b·y + c·z + d = 0 pass through X1.
            double d = -Double3.Dot(n, X1);

            Quadric k = new Quadric(a, b, c, d);

            return k;
        }

        private Quadric computeEdgeK(Edge discontinuity, bool heightmapmode)
        {
            Quadric edgeQuadric = null;
            int numTriangles = 0;

            // Averages the perpendicular quadrics of the edge's non-degenerate triangles, ignoring
            // any that come out all zero.
            foreach (Triangle t in discontinuity.Triangles)
            {
                if (!t.IsDegenerated())
                {
                    Quadric quadric = computeEdgeK(discontinuity, t, HeightMapMode);
                    if (!quadric.IsZero())
                    {
                        ++numTriangles;
                        if (edgeQuadric == null)
                        {
                            // The first non-zero quadric becomes the accumulator, and later ones
                            // are added into it.
                            edgeQuadric = quadric;
                        }
                        else
                        {
                            edgeQuadric.Add(quadric);
                        }
                    }
                }
            }
            if (numTriangles == 0)
            {
                return new Quadric();
            }
            else if (numTriangles > 1)
            {
                // For example, with three usable triangles, each is weighted one third.
                edgeQuadric.Scale(1.0f / (float)numTriangles);
            }
            return edgeQuadric;
        }

        private Quadric computeEdgeK(Edge discontinuity, Triangle t, bool heightmapmode)
        {
            Double3 X1 = t.GetVertexA().Coordinate;
            Double3 X2 = t.GetVertexB().Coordinate;
            Double3 X3 = t.GetVertexC().Coordinate;

            Double3 d1 = X2 - X1;
            Double3 d2 = X3 - X1;

            Double3 n = Double3.Cross(d1, d2);

            if (heightmapmode)
            {
                // Height-map mode replaces the face normal with a vertical vector of the same
                // length, pointing up or down by its Y sign, so the constraint plane built below
                // is vertical.
                n = new Double3(0, Math.Sign(n.Y) * n.Length(), 0);
            }

            Double3 edge = discontinuity.Vertex2.Coordinate - discontinuity.Vertex1.Coordinate;
            // Crossing the face normal with the edge direction gives the normal of a plane that
            // contains the edge and is perpendicular to the face. Moving a vertex sideways off the
            // boundary therefore adds error.
            n = Double3.Cross(n, edge);
            if (n.Length() != 0)
            {
                if (FaceNormalizing == 1)
                {
                    n.Normalize();
                }
                else if (FaceNormalizing != 0)
                {
                    double fac = n.X * n.X + n.Y * n.Y + n.Z * n.Z;
                    fac = Math.Pow(fac, -0.5 * FaceNormalizing);
                    n = n *= fac;
                }
            }

            double a = n.X;
            double b = n.Y;
            double c = n.Z;
            double d = -Double3.Dot(n, discontinuity.Vertex1.Coordinate);

            // Builds the usual matrix form of the squared plane expression (n·x + d)²: A = n nᵀ, b
            // = d·n and constant d².
            Quadric.Matrix3x3 A = new Quadric.Matrix3x3(new double[] { a * a, a * b, a * c, b * a, b * b, b * c, c * a, c * b, c * c });
            Double3 bv = new Double3(a * d, b * d, c * d);
            Quadric k = new Quadric(A, bv, d * d);

            return k;
        }

        /// <summary>
        /// Measures how skewed v's triangles would be with v at position. For each triangle it
        /// divides the sum of squared edge lengths by the squared cross-product length (4 × area²,
        /// floored at 1e-5), then averages over the triangles. For example, a right triangle with
        /// legs 1 and 0.1 gives (1 + 0.01 + 1.01) / 0.01 = 202. v's coordinate is restored before
        /// returning.
        /// </summary>
        protected double computeAreaFactor(Vertex v, Double3 position)
        {
            Double3 oldPos = v.Coordinate;
            v.Coordinate=position;
            double areaAfter = 0;

            foreach (Triangle t in v.Triangles)
            {
                Double3 pa = t.GetVertexA().Coordinate;
                Double3 pb = t.GetVertexB().Coordinate;
                Double3 pc = t.GetVertexC().Coordinate;

                Double3 d1 = pb - pa;
                Double3 d2 = pc - pa;
                Double3 d3 = pc - pb;

                Double3 n = Double3.Cross(d1, d2);

                double areaBefore = Math.Max(1e-5f, Double3.Dot(n, n));

                areaAfter += (Double3.Dot(d1, d1) + Double3.Dot(d2, d2) + Double3.Dot(d3, d3)) / areaBefore;
            }
            v.Coordinate=oldPos;

            return areaAfter / v.Triangles.Count;
        }

        /// <summary>
        /// Shared scratch quadric for InitPair, UpdateErrorMeasurement and UpdateErrorOnContract.
        /// Each of them clears or overwrites it before use.
        /// </summary>
        private Quadric q = new Quadric();
       
        public override void UpdateErrorOnContract(Pair pair)
        {
            Vertex v1 = pair.Vertex1;
            Vertex v2 = pair.Vertex2;

            Quadric q1 = ((AdditiveQuadric)v1.ErrorMeasurement).getQ();
            Quadric q2 = ((AdditiveQuadric)v2.ErrorMeasurement).getQ();
            q.Set(q1);
            q.Add(q2);

            double error;
            Double3 optimalV;

            if (GetVertexPlacement() == VertexPlacement.OPTIMAL_PLACEMENT)
            {
                optimalV = findOptimalV(q, pair, out error);
            }
            else
            {
                // Endpoint placement: the endpoint with the lower summed error wins, and v2 wins a
                // tie.
                double e1 = q.Error(v1.Coordinate);
                double e2 = q.Error(v2.Coordinate);
                if (e1 < e2)
                {
                    error = e1;
                    optimalV = v1.Coordinate;
                }
                else
                {
                    error = e2;
                    optimalV = v2.Coordinate;
                }
            }

            // a0 sums both endpoints' current skew, and a1 + a2 is the skew with both moved to
            // optimalV. A ratio above 1 raises the error; for example, a ratio of 2 with factor 1
            // doubles it.
            if (AntiSkewFactor > 0)
            {
                double a1 = computeAreaFactor(v1, optimalV);
                double a2 = computeAreaFactor(v2, optimalV);
                double a0 = computeAreaFactor(v1, v1.Coordinate) + computeAreaFactor(v2, v2.Coordinate);
                error *= Math.Pow((a1 + a2) / a0, AntiSkewFactor);
            }

            // a very small error is added for each adjacent pair, to prevent planar areas to collapse entirely
            error += (v1.Pairs.Count + v2.Pairs.Count) * Math.Max(1e-6, error * 0.02);

            // The degree term added above works like this: endpoints with 6 and 5 pairs turn an
            // error of 0 into 11e-6 and an error of 1 into 1.22. The total is then narrowed to
            // float.
            pair.ContractionCost = (float)error;
            pair.OptimalPlacement = optimalV;
        }

        public override Vertex GetBaseVertex(Pair pair)
        {
            Vertex v1 = pair.Vertex1;
            Vertex v2 = pair.Vertex2;

            Quadric q1 = ((AdditiveQuadric)v1.ErrorMeasurement).getQ();
            Quadric q2 = ((AdditiveQuadric)v2.ErrorMeasurement).getQ();
            // Merges q2 into Vertex1's own quadric in place. Vertex1 always survives and moves to
            // the placement stored by the last UpdateErrorOnContract on this pair.
            q1.Add(q2);
            v1.Coordinate = pair.OptimalPlacement;
            return v1;
        }

        public override void UpdateBaseVertex(Pair pair, Vertex basevertex)
        {
            // Rebuilding from the current triangles replaces the sum merged in GetBaseVertex.
            if (Memoryless)
            {
                UpdateErrorMeasurement(basevertex);
            }
        }

        protected Double3 findOptimalV(Quadric q, Pair pair, out double error)
        {
            // When Minimum yields no point, the midpoint and both endpoints are tried and the
            // lowest error is kept. The strict comparisons keep the midpoint on a tie.
            Double3? o = q.Minimum();
            if (o==null)
            {
                
                Double3 v1 = pair.Vertex1.Coordinate;
                Double3 v2 = pair.Vertex2.Coordinate;
                o = (v2 + v1) * 0.5;
                error = q.Error(o.Value);
                double e1 = q.Error(v1);
                if (e1 < error)
                {
                    o = v1;
                    error = e1;
                }
                e1 = q.Error(v2);
                if (e1 < error)
                {
                    o = v2;
                    error = e1;
                }
            }
            else
            {
                error = q.Error(o.Value);
            }

            return o.Value;
        }
    }
}
