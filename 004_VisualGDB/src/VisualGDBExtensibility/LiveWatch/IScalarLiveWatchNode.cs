namespace VisualGDBExtensibility.LiveWatch
{
    /// <summary>
    /// A live watch row that holds one value (a number, an enum, a pointer), so it can be plotted.
    /// </summary>
    public interface IScalarLiveWatchNode : ILiveWatchNode
    {
        /// <summary>
        /// The bytes read by the last UpdateState.
        /// </summary>
        LiveVariableValue RawValue { get; }
    }
}
