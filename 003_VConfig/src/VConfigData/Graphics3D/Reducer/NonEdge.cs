namespace VConfigData.Graphics3D.Reducer
{
    /// <summary>
    /// A pair of vertices close to each other that no triangle edge joins; contracting it closes gaps.
    /// </summary>
    public class NonEdge : Pair
    {
        public NonEdge(Vertex v1, Vertex v2) : base(v1, v2)
        {
        }
    }
}
