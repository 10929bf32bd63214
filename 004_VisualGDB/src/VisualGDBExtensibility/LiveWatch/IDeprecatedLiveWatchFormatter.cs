namespace VisualGDBExtensibility.LiveWatch
{
    /// <summary>
    /// The older formatter contract, which also formats a value as text.
    /// </summary>
    public interface IDeprecatedLiveWatchFormatter : ILiveWatchFormatter
    {
        string FormatValue(byte[] bytes);
    }
}
