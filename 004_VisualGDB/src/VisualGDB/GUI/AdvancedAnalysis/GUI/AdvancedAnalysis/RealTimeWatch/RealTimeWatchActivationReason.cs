namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch
{
    /// <summary>
    /// A session started without real-time watch gets the lowest category, so it rarely brings the
    /// window forward.
    /// </summary>
    [ActivationDisplay("Real-time Watch", ActivationCategory.Normal)]
    public enum RealTimeWatchActivationReason
    {
        /// <summary>
        /// A session that supports real-time watch is high category.
        /// </summary>
        [ActivationDisplay("Debug Session Starting", ActivationCategory.High)]
        CompatibleSessionStarted,
        [ActivationDisplay("Debug Session Starting (real-time watch disabled)", ActivationCategory.Lowest)]
        IncompatibleSessionStarted,
        /// <summary>
        /// Adding a watch is low category.
        /// </summary>
        [ActivationDisplay("Real-time Watch Added", ActivationCategory.Low)]
        WatchAdded
    }
}
