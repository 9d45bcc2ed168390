namespace VConfigData.Graphics3D.Reducer
{
    /// <summary>
    /// Decides when the iterative pair contraction ends.
    /// </summary>
    public interface StopCriteria
    {
        /// <summary>Called once before the first contraction.</summary>
        void Init(Model model);

        /// <summary>Whether to stop before contracting the given (cheapest) pair.</summary>
        bool ShouldStop(Model model, Pair pair);
    }

    /// <summary>
    /// The error that an error metric keeps for each vertex.
    /// </summary>
    public abstract class ErrorMeasurement
    {
    }
}
