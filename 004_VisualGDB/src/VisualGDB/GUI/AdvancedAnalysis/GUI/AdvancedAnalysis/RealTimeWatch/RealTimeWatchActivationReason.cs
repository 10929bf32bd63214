/*
 * Real-time watch activation reasons: a compatible session start carries ImplicitByDefault, an
 * incompatible start with the watch disabled carries DelayedByDefault, and adding a watch is a
 * DirectUserRequest.
 */
using GalleRio.GUI;
namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch
{
    [ActivationReasonInfo("Real-time Watch", ActivationReasonFlags.None)]
    public enum RealTimeWatchActivationReason
    {
        [ActivationReasonInfo("Debug Session Starting", ActivationReasonFlags.ImplicitByDefault)]
        CompatibleSessionStarted,
        [ActivationReasonInfo("Debug Session Starting (real-time watch disabled)", ActivationReasonFlags.DelayedByDefault)]
        IncompatibleSessionStarted,
        [ActivationReasonInfo("Real-time Watch Added", ActivationReasonFlags.DirectUserRequest)]
        WatchAdded
    }
}
