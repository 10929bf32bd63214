namespace VisualGDBExtensibility.LiveWatch
{
    /// <summary>
    /// A formatter that can give a value as a number of its own type (e.g. a 64-bit integer that a
    /// double would round); null when it cannot.
    /// </summary>
    public interface ILiveWatchFormatter2
    {
        object ToNumber2(byte[] bytes);
    }
}
