/*
 * Real-time watch activation reasons: a compatible session start is ImplicitByDefault, a session
 * start with real-time watch disabled is DelayedByDefault, and adding a watch is
 * DirectUserRequest.
 */
using ZalmeZa.GUI;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI
{
	[ActivationReason("Real-time Watch", ActivationReasonFlags.None)]
	public enum RealTimeWatchActivationReason
	{
		[ActivationReason("Debug Session Starting", ActivationReasonFlags.ImplicitByDefault)]
		CompatibleSessionStarted,

		[ActivationReason("Debug Session Starting (real-time watch disabled)", ActivationReasonFlags.DelayedByDefault)]
		IncompatibleSessionStarted,

		[ActivationReason("Real-time Watch Added", ActivationReasonFlags.DirectUserRequest)]
		WatchAdded
	}
}
