/*
 * A candidate contraction between two vertices, carrying its cost, the chosen position for the
 * merged vertex, and dead and initialized flags. Contract merges the non-base vertex into the base
 * vertex. It re-points or retires the removed vertex's other pairs, merges the triangle lists of
 * Edges that would become duplicates, moves every triangle corner to the base vertex, and then
 * empties the removed vertex. Retired pairs are only flagged, so callers skip them through IsDead.
 */
using System;
using System.Linq;
using Calbedex.Shared.Geometry3D;

namespace VConfigData.Graphics3D.Reducer {

    public abstract class Pair
    {
        private Vertex v1;
        private Vertex v2;

        public Double3 OptimalPlacement { get; set; }

        /// <summary>
        /// Is set to true when contracted. This prevents it from being contracted again.
        /// </summary>
        private bool dead;

        /// <summary>
        /// Is set to false when its error measurements are to be computed
        /// </summary>
        private bool initialized;

        /// <summary>
        /// The edge collapse cost (or contraction cost).
        /// </summary>
        public float ContractionCost { get; set; }

        public int HeapPosition { get; set; }

        public Vertex Vertex1
        {
            get { return v1; }
        }

        public Vertex Vertex2
        {
            get
            {
                return v2;
            }
        }

        public Pair(Vertex v1, Vertex v2)
        {
            if (v1 == null || v2 == null)
            {
                throw new NullReferenceException("Vertex is null");
            }

            this.v1 = v1;
            this.v2 = v2;
            initialized = false;
        }


        /// <summary>
        /// Returns v1 for any argument other than v1, including a vertex that is not in this pair.
        /// </summary>
        public Vertex GetOppositeVertex(Vertex basevertex)
        {
            if (v1 == basevertex)
            {
                return v2;
            }
            else
            {
                return v1;
            }
        }

        public bool IsInitialized()
        {
            return initialized;
        }

        public bool IsDead()
        {
            return dead;
        }

        public void SetInitialized(bool initialized)
        {
            this.initialized = initialized;
            // Setting the initialized state also revives the pair by clearing dead.
            dead = false;
        }

        public void Contract(Vertex basevertex)
        {
            // The endpoint that is not basevertex gets removed. If basevertex is neither endpoint,
            // v1 is removed.
            Vertex removevertex = v1;
            if (basevertex == v1)
            {
                removevertex = v2;
            }

            foreach (Pair p in removevertex.Pairs)
            {
                Vertex v = p.Vertex1;
                if (removevertex == v)
                {
                    v = p.Vertex2;
                }
                // This pair itself is skipped here, because its far end is basevertex.
                if (v != basevertex)
                {
                    bool contained = false;
                    foreach (Pair base_pair in basevertex.Pairs)
                    {
                        // v is already joined to basevertex, so p would become a duplicate. It is
                        // unlinked from v, marked dead and has both endpoints nulled.
                        if (base_pair.Vertex1 == v || base_pair.Vertex2 == v)
                        {
                            v.Pairs.Remove(p);
                            p.dead = true;
                            p.v1 = p.v2 = null;

                            if (p is Edge && base_pair is Edge)
                            {
                                if (p == base_pair)
                                {
                                    ((Edge)base_pair).Triangles.Clear();
                                }
                                else
                                {
                                    // This is a toggle merge. Triangles on both edges, such as
                                    // (basevertex, removevertex, v), which collapses, are dropped
                                    // from base_pair. The rest of p's triangles are added to it.
                                    var list = ((Edge)base_pair).Triangles;
                                    foreach (var t in ((Edge)p).Triangles)
                                    {
                                        int index = list.IndexOf(t);
                                        if (index >= 0)
                                        {
                                            list.RemoveAt(index);
                                        }
                                        else
                                        {
                                            list.Add(t);
                                        }
                                    }
                                }
                            }
                            // An edge left without triangles no longer bounds any face, so it is
                            // retired.
                            if (base_pair is Edge && ((Edge)base_pair).Triangles.Count == 0)
                            {
                                base_pair.dead = true;
                            }

                            contained = true;
                            break;
                        }
                    }
                    if (!contained)
                    {
                        // the contraction creates a new pair between the base vertex and v:
                        if (v == p.v1)
                        {
                            // Replaces the removevertex end of p with basevertex and keeps the v
                            // end, so p survives as the new pair.
                            p.v2 = basevertex;
                        }
                        else
                        {
                            p.v1 = basevertex;
                        }
                        basevertex.Pairs.Add(p);
                    }
                }
            }

            // remove all triangles in the vertex that will be removed, and replace it with the
            // basevertex:
            while (removevertex.Triangles.Count>0)
            {
                // Each SetVertexX call takes t out of removevertex.Triangles, so the list shrinks
                // on every pass. A face that already uses basevertex is listed there only once,
                // because Vertex.AddTriangle skips duplicates.
                Triangle t = removevertex.Triangles.First();
                if (removevertex == t.GetVertexA())
                {
                    t.SetVertexA(basevertex);
                }
                if (removevertex == t.GetVertexB())
                {
                    t.SetVertexB(basevertex);
                }
                if (removevertex == t.GetVertexC())
                {
                    t.SetVertexC(basevertex);
                }
            }
            
            // This pair is retired and detached from basevertex. removevertex keeps no pairs or
            // triangles, so Model.Cleanup later drops it.
            dead = true;
            basevertex.Pairs.Remove(this);
            removevertex.Pairs.Clear();
            removevertex.Triangles.Clear();
            // Boundary status is inherited so that a memoryless rebuild of basevertex still scans
            // its edges for constraint quadrics.
            if (removevertex.BoundaryEdges)
            {
                basevertex.BoundaryEdges = true;
            }
        }
    }
}
