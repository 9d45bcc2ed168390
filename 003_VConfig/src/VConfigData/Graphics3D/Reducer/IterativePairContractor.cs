using Calbedex.Shared.Geometry3D;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VConfigData.Graphics3D.Reducer
{
    /// <summary>
    /// Greedy simplifier. It repeatedly contracts the cheapest pair that flips no triangle, until
    /// the stop criteria fire or no pair is left.
    /// </summary>
    public class IterativePairContractor
    {
        private ErrorMetric errorMetric;
        private PairSelector pairSelector;
        private StopCriteria stopCriteria;
        private PairHeap pairHeap;

        public IterativePairContractor(ErrorMetric errorMetric,
            PairSelector pairSelector,
            StopCriteria stopCriteria)
        {
            this.errorMetric = errorMetric;
            this.pairSelector = pairSelector;
            this.stopCriteria = stopCriteria;          
        }

        /// <summary>
        /// Reduces the model in place. The order matters: cleanup, stop criteria, pairs, vertex
        /// measurements, pair measurements, costs, heap.
        /// </summary>
        public void ContractModel(Model model)
        {
            DateTime start = DateTime.Now;

            // ensure the model is ready for the contraction
            model.Cleanup();

            // Initialised after cleanup, so the stop criteria see only vertices that still have
            // triangles.
            stopCriteria.Init(model);

            pairSelector.CreatePairs(model);

            // Initialize all error measurements on vertices
            errorMetric.InitErrorMeasurements(model);
            pairHeap = new PairHeap();

            // Initialize all pairs:
            foreach (Vertex v in model.Vertices)
            {
                foreach (Pair p in v.Pairs)
                {
                    if (!p.IsInitialized())
                    {
                        errorMetric.InitPair(p);
                        p.SetInitialized(true);
                        // NaN marks the cost as not yet computed, for the cost loop below.
                        p.ContractionCost = float.NaN;
                        pairHeap.AddPair(p);
                    }
                }
            }
            // Update the pair collapsecost of all pairs
            foreach (Vertex v in model.Vertices)
            {
                foreach (Pair pair in v.Pairs)
                {
                    //  It is necessary to check if the contraction cost is not set yet, since some pairs occur twice in this loop.
                    if (float.IsNaN(pair.ContractionCost))
                    {
                        // Needs both endpoint measurements, so this runs only after every pair has
                        // been passed to InitPair.
                        errorMetric.UpdateErrorOnContract(pair);
                    }
                }
            }
            // build the heap:
            pairHeap.BuildHeap();


            // iterate until all pairs have been contracted:
            int index = 0;
            List<Triangle> degeneratedTriangles = new List<Triangle>();
            while (true)
            {
                // Null means the heap holds no usable pair: it is empty, only dead pairs remain,
                // or the cheapest live pair is blocked at float.MaxValue.
                Pair pair = FindNextContractPair();
                if (pair == null || stopCriteria.ShouldStop(model, pair))
                {
                    break;
                }

                // contract the pair and get the result from the error metric:
                Vertex basevertex = errorMetric.GetBaseVertex(pair);
                // After the contraction some triangles of the base vertex may have two corners on
                // the same vertex.
                pair.Contract(basevertex);

                // check for degenerated triangles
                degeneratedTriangles.Clear();
                // Collected first because t.Remove() changes basevertex.Triangles while it is
                // being enumerated.
                foreach (Triangle t in basevertex.Triangles)
                {
                    if (t.IsDegenerated())
                    {
                        degeneratedTriangles.Add(t);
                    }
                }

                foreach (Triangle t in degeneratedTriangles)
                {
                    t.Remove();
                    model.AddDegeneratedTriangle();
                }

                // Measurements are rebuilt before any cost is recomputed below, so the new costs
                // see the current geometry.
                if (errorMetric.Memoryless)
                {
                    // Quadrics need to be recreated
                    errorMetric.UpdateBaseVertex(pair, basevertex);
                    foreach (Pair p in basevertex.Pairs)
                    {
                        Vertex v = p.GetOppositeVertex(basevertex);
                        // update the quadrics
                        errorMetric.UpdateErrorMeasurement(v);
                    }
                }

                // Recomputes every pair of every neighbour (two rings around the base vertex),
                // because neighbour quadrics or pair endpoints may have changed. Each recomputed
                // pair is then repositioned in the heap.
                foreach (Pair p in basevertex.Pairs)
                {
                    Vertex v = p.GetOppositeVertex(basevertex);
                    foreach (Pair p2 in v.Pairs)
                    {
                        // update the quadrics
                        errorMetric.UpdateErrorOnContract(p2);

                        // update the pairs in the queue:
                        pairHeap.Update(p2);
                    }
                }



                // After about 100000 contractions, vertices without triangles and degenerate
                // triangles are dropped, which also resets the degenerate-triangle counter.
                if (index++ > 100000)
                {
                    // cleanup the model and run the garbage collection
                    index = 0;
                    model.Cleanup();
                    System.GC.Collect();
                }
                // note that a lot of obsolete pairs are still left in the queue.
                // this cannot be solved by updating the heap, since there is no easy way to find them.
                // when they come to the front of the queue, they are simply ignored.
            }
            pairHeap.Clear();
            
            // Leaves the model without the vertices and triangles removed by the contractions.
            model.Cleanup();
        }



        /// <summary>
        /// Finds the pair with the lowest contraction cost and which doesn't cause any triangles to be flipped.
        /// </summary>
        private Pair FindNextContractPair()
        {
            while (!pairHeap.Empty())
            {
                // perform the contraction:
                Pair pair = pairHeap.RemoveMinContractionCostPair();

                // Dead pairs are simply discarded here; they are never reinserted.
                if (!pair.IsDead())
                {
                    
                    // The heap yields its minimum, so a pair at MaxValue means every remaining
                    // live pair is blocked.
                    if (pair.ContractionCost == float.MaxValue)
                    {
                        return null;
                    }
                    
                    // A blocked pair can come back only if a later recomputation lowers its cost
                    // again.
                    if (IsFlippingTriangles(pair))
                    {
                        // a cost that may not be chosen:
                        pair.ContractionCost = float.MaxValue;

                        // reinsert the cost with a very high cost, the queue will be reordered
                        pairHeap.Update(pair);
                    }
                    else
                    {
                        return pair;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Checks if a pair flips any triangles
        /// </summary>
        private bool IsFlippingTriangles(Pair pair)
        {
            // Each endpoint is tested as if it moved to OptimalPlacement. Degenerate triangles
            // have no orientation to flip.
            foreach (Triangle t in pair.Vertex1.Triangles)
            {
                if (!t.IsDegenerated() && IsFlippingTriangle(pair.Vertex1, pair.OptimalPlacement, t))
                {
                    return true;
                }
            }

            foreach (Triangle t in pair.Vertex2.Triangles)
            {
                if (!t.IsDegenerated() && IsFlippingTriangle(pair.Vertex2, pair.OptimalPlacement, t))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// IterativePairContractor needs to be coded very carefully. 
        /// The reason is that a contraction creates a triangle flip/overlap 
        /// for some pair that has not been contracted yet. This will lead in a 
        /// exception in IterativPairContractor because it will try to add a triangle 
        /// to an Edge twice.
        /// </summary>
        private bool IsFlippingTriangle(Vertex vertex, Double3 newpos, Triangle t)
        {
            Vertex a, b, c;
            a = t.GetVertexA();
            b = t.GetVertexB();
            c = t.GetVertexC();


            Double3 oldpos1 = a.Coordinate;
            Double3 oldpos2 = b.Coordinate;
            Double3 oldpos3 = c.Coordinate;
            // Unnormalised normal; only the sign of the dot product below is used.
            Double3 oldnormal = Double3.Cross(oldpos2 - oldpos1, oldpos3 - oldpos1); 

            if (a == vertex)
            {
                oldpos1 = newpos;
            }
            if (b == vertex)
            {

                oldpos2 = newpos;
            }
            if (c == vertex)
            {
                oldpos3 = newpos;
            }
            Double3 newnormal = Double3.Cross(oldpos2 - oldpos1, oldpos3 - oldpos1);
            // A negative dot means the normal turned by more than 90 degrees. For example, (0,0,1)
            // against (0,0,-1) gives -1, a flip. A new normal of zero gives 0 and is not reported
            // as a flip.
            return (oldnormal.X * newnormal.X + oldnormal.Y * newnormal.Y + oldnormal.Z * newnormal.Z) < 0;
        }
    }
}
