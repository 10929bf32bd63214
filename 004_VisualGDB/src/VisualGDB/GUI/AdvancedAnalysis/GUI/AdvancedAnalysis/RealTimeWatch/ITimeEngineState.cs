/*
 * Callbacks and control states for the real-time watch; a ticksPerSecond of 1,000,000 makes one
 * tick a microsecond.
 */
namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch
{
    public delegate void TicksCalibratedHandler(object sender, long ticksPerSecond);

    public delegate void ReparseFailedWatchesHandler(object sender);

    public delegate void CriticalErrorHandler(object sender, string error);

    public enum WatchControlVisualState
    {
        Active,
        Inactive,
        NotInitialized
    }
}
