using Calbedex.Shared.Geometry3D;


namespace  VConfigData.Graphics3D.Reducer {
   
    /// <summary>
    /// Strategy driven by IterativePairContractor in this order: InitErrorMeasurements, InitPair
    /// per pair, UpdateErrorOnContract per pair. Then, for each contraction, GetBaseVertex,
    /// UpdateBaseVertex and UpdateErrorMeasurement (memoryless only), and UpdateErrorOnContract.
    /// </summary>
    public abstract class ErrorMetric
    {
        private VertexPlacement placement;

        public ErrorMetric()
        {
            // Subclasses read the placement through GetVertexPlacement whenever they compute a
            // cost.
            placement = VertexPlacement.OPTIMAL_PLACEMENT;
        }

        /// <summary>
        /// Initializes error measurements. This is the first method called.
        /// </summary>
        public abstract void InitErrorMeasurements(Model model);

        /// <summary>
        /// Called to initialize each error measurement for this pair
        /// </summary>
        public abstract void InitPair(Pair pair);

        /// <summary>
        /// Updates error measurement for the given adjacent vertex before it is
        /// contracted into the base vertex.
        /// </summary>
        /// <param name="vertex">the adjacent vertex that needs its error mesaure updated</param>
        public abstract void UpdateErrorMeasurement(Vertex vertex);

        /// <summary>
        /// Called to update the pairs error measurement when it is contracted.
        /// </summary>
        /// <param name="pair">a pair that contains the vertex that is being contracted</param>
        public abstract void UpdateErrorOnContract(Pair pair);

        /// <summary>
        /// Called after this pair is removed, but before triangles are changed
        /// </summary>
        /// <param name="pair">the pair that is being contracted</param>
        /// <returns>the vertex that will remain after the contraction and whose coordinate should be updated.</returns>
        public abstract Vertex GetBaseVertex(Pair pair);

        /// <summary>
        /// Called after this pair is removed and its triangles are updated
        /// </summary>
        /// <param name="pair">the pair that is being contracted</param>
        /// <param name="basevertex">the vertex that remains after contraction</param>
        public abstract void UpdateBaseVertex(Pair pair, Vertex basevertex);

        /// <summary>
        /// When true, the contractor rebuilds the measurements of the base vertex and its
        /// neighbours after every contraction.
        /// </summary>
        public abstract bool Memoryless { get; }

        public VertexPlacement GetVertexPlacement()
        {
            return placement;
        }

        /// <summary>
        /// Costs that were already computed keep the placement that was in effect when they were
        /// computed.
        /// </summary>
        public void SetVertexPlacement(VertexPlacement placement)
        {
            this.placement = placement;
        }
    }
}
