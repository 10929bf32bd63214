/*
 * Hardware registers have a single activation reason: debug session start, marked with the
 * DebugSessionStarting attribute as ImplicitByDefault.
 */
using GardaTec.Abstractions;
using ZalmeZa.GUI;

namespace VisualGDB.GUI.Portable.Embedded.PeripheralRegisters
{
	[ActivationReason("Hardware Registers", ActivationReasonFlags.None)]
	public enum HardwareRegistersActivationReason
	{
		[DebugSessionStarting(ActivationReasonFlags.ImplicitByDefault)]
		SessionStarting
	}
}
