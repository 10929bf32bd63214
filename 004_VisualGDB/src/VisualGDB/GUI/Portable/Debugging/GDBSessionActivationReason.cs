/*
 * GDB session activation reasons: a starting session requires a control instance, and displaying
 * operation progress carries no flags.
 */
using GardaTec.Abstractions;
using ZalmeZa.GUI;
using System;

namespace VisualGDB.GUI.Portable.Debugging
{
	[ActivationReason("GDB Session", ActivationReasonFlags.None)]
	public enum GDBSessionActivationReason
	{
		[DebugSessionStarting(ActivationReasonFlags.RequiresControlInstance)]
		SessionStarting,

		[ActivationReason("Operation Progress Displayed", ActivationReasonFlags.None)]
		ProgressDisplayed
	}
}
