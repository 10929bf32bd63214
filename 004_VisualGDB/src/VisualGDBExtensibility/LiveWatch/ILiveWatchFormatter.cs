namespace VisualGDBExtensibility.LiveWatch
{
    /// <summary>
    /// Turns the raw bytes of a watched value into what the live watch shows and plots.
    /// </summary>
    public interface ILiveWatchFormatter
    {
        /// <summary>
        /// The value as a number for plotting.
        /// </summary>
        double ToNumber(byte[] bytes);
    }
}
