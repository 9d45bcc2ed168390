namespace VConfigData.Graphics3D.Reducer
{
    /// <summary>
    /// The error that an error metric keeps for each vertex.
    /// </summary>
    public abstract class ErrorMeasurement
    {
    }

    /// <summary>
    /// A pair of vertices that no edge joins but that lie closer than the selector's threshold, so they may be contracted too.
    /// </summary>
    public class NonEdge : Pair
    {
        public NonEdge(Vertex v1, Vertex v2) : base(v1, v2)
        {
        }
    }
}
