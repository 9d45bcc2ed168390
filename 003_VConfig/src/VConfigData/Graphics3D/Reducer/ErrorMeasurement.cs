namespace VConfigData.Graphics3D.Reducer
{
    /// <summary>
    /// The error a vertex carries into pair contractions; the error metric in use decides what it holds.
    /// </summary>
    public abstract class ErrorMeasurement
    {
    }
}
