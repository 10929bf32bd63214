/*
 * Live watch activation reasons: a session starting with or without existing watches is
 * ImplicitByDefault in both cases, while adding a live watch carries no flags.
 */
using ZalmeZa.GUI;

namespace VisualGDB.GUI.AdvancedAnalysis.LiveWatch
{
	[ActivationReason("Live Watch", ActivationReasonFlags.None)]
	public enum LiveWatchActivationReason
	{
		[ActivationReason("Debug Session Starting (has existing watches)", ActivationReasonFlags.ImplicitByDefault)]
		SessionStartingWithVariables,

		[ActivationReason("Debug Session Starting (no existing watches)", ActivationReasonFlags.ImplicitByDefault)]
		SessionStartingWithNoVariables,

		[ActivationReason("Live Watch Added", ActivationReasonFlags.None)]
        LiveWatchAdded
    }
}
