using Calbedex.Shared.Geometry3D;
using System.Collections.Generic;

namespace VConfigData.Graphics3D.Reducer
{
    /// <summary>
    /// Builds the candidate pairs for contraction. Mesh edges become Edge, and close vertices
    /// without a shared triangle side become NonEdge. Each pair is stored in the Pairs list of both
    /// its vertices.
    /// </summary>
    public abstract class PairSelector
    {
        private float threshold;

        /* Create all non edge pairs that is under the threshold level for
         * vertex distance but are not true edges.
         * A non edge (or false edge) does not have a common triangle side.
         */
        public abstract void CreateNonEdges(Model model);

        public void CreatePairs(Model model)
        {
            /* Create real edges */
            this.CreateEdges(model);

            /* Add some fake edges to give the algorithm more
               degrees of freedom */
            if (this.threshold >= 0.0)
            {
                this.CreateNonEdges(model);
            }
        }

        /* Find a pair of v1 that also holds v2 */
        protected Pair FindPair(Vertex v1, Vertex v2)
        {
            List<Pair> v1pairs = v1.Pairs;
            foreach (Pair p in v1pairs)
            {
                // Pairs are unordered, so v2 may sit on either side.
                if (p.Vertex1 == v2 || p.Vertex2 == v2)
                {
                    return p;
                }
            }
            return null;
        }

        /* Common method used to add an Edge to this vertex list of pairs */
        private void ProcessEdge(Vertex v1, Vertex v2, Triangle triangle)
        {
            // CreatePairs creates edges before any non-edge, so a match found here is an Edge
            // built by an earlier triangle.
            Edge pair = FindPair(v1, v2) as Edge;
            if (pair == null)
            {
                /* it is not added before so make a new edge */
                pair = new Edge(v1, v2);
                //add to global pair list
                v1.Pairs.Add(pair);
                v2.Pairs.Add(pair);
            }
            // A shared side collects every triangle using it: one on an open border, two inside a
            // manifold surface.
            pair.Triangles.Add(triangle);
        }

        protected void CreateEdges(Model model)
        {
            List<Triangle> triangles = model.Triangles;
            for (int i = 0; i < triangles.Count; i++)
            {
                Triangle t = triangles[i];
                this.ProcessEdge(t.GetVertexA(), t.GetVertexB(), t);
                this.ProcessEdge(t.GetVertexB(), t.GetVertexC(), t);
                this.ProcessEdge(t.GetVertexC(), t.GetVertexA(), t);
            }
        }

        /* Get vertex pair contraction max threshold. Only edge pairs within
         * this limit will match during simplification*/
        public float GetNonEdgeThreshold()
        {
            return this.threshold;
        }

        /* Set the vertex pair contraction threshold. Vertices in model mesh
         *  will only be connected into pairs if the Euclidian distance is below
         *  this value.
         */
        public void SetNonEdgeThreshold(float threshold)
        {
            this.threshold = threshold;
        }

        /* Add vertex pair */
        public void AddNonEdgeIfUnderThreshold(Vertex v1, Vertex v2)
        {
            //Calculate distance between points
            Double3 p1 = v1.Coordinate;
            Double3 p2 = v2.Coordinate;
            double a = p2.X - p1.X;
            double b = p2.Y - p1.Y;
            double c = p2.Z - p1.Z;
            double dsq = a * a + b * b + c * c;
            //Sum over threshold?
            if (dsq < this.threshold*this.threshold)
            {
                //Make sure it's not an edge
                Pair pair = FindPair(v1, v2);
                if (pair == null)
                {
                    //Didn't exist, create new
                    NonEdge newpair = new NonEdge(v1, v2);
                    //add to global pair list
                    v1.Pairs.Add(newpair);
                    v2.Pairs.Add(newpair);
                }
            }
        }
    }
    public class NaivePairSelector : PairSelector
    {
        /* Create non-edges using n-square algorithm 
         * Add valid non-edges to all pairs in both vertices in the pair */
        public override void CreateNonEdges(Model model)
        {
            List<Vertex> vertices = model.Vertices;
            // Taking j > i visits each unordered pair once, with n(n-1)/2 distance tests.
            for (int i = 0; i < vertices.Count - 1; i++)
            {
                Vertex v1 = vertices[i];
                for (int j = i + 1; j < vertices.Count; j++)
                {
                    Vertex v2 = vertices[j];
                    this.AddNonEdgeIfUnderThreshold(v1, v2);
                }
            }
        }


    }
}
