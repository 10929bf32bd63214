/*
 * Hardware tracing has a single activation reason: debug session start, with flags None.
 */
using GardaTec.Abstractions;
using ZalmeZa.GUI;

namespace VisualGDB.GUI.Portable.Analysis
{
	[ActivationReason("Hardware Tracing", ActivationReasonFlags.None)]
	public enum HardwareTracingActivationReason
	{
		[DebugSessionStarting(ActivationReasonFlags.None)]
		SessionStarted
	}
}
