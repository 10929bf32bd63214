/*
 * Single activation reason for the PIO Debugger window: a debug session starting, implicit by
 * default.
 */
using GardaTec.Abstractions;
using ZalmeZa.GUI;

namespace VisualGDB.Integration.RaspberryPi.GUI.RaspberryPi.PIO
{
    [ActivationReason("PIO Debugger", ActivationReasonFlags.None)]
    public enum PIODebuggerActivationReason
    {
        [DebugSessionStarting(ActivationReasonFlags.ImplicitByDefault)]
        SessionStarted
    }
}
