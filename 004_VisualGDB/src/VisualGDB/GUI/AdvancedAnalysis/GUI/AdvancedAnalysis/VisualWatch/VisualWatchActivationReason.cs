/*
 * Visual watch activation reasons, each labelled by an attribute: a session starting with existing
 * watches is ImplicitByDefault, one starting with no watches is DelayedByDefault, and adding a
 * watch is DirectUserRequest.
 */
using ZalmeZa.GUI;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.VisualWatch
{
    [ActivationReason("Visual Watch", ActivationReasonFlags.None)]
    public enum VisualWatchActivationReason
    {
        [ActivationReason("Debug Session Starting (has existing watches)", ActivationReasonFlags.ImplicitByDefault)]
        SessionStartedWithWatches,

        [ActivationReason("Debug Session Starting (has no watches)", ActivationReasonFlags.DelayedByDefault)]
        SessionStartedWithNoWatches,

        [ActivationReason("Watch added", ActivationReasonFlags.DirectUserRequest)]
        WatchAdded
    }
}
