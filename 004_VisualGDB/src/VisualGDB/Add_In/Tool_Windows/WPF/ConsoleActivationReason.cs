/*
 * Reasons the console windows may be activated. The attribute on the enum labels the group. Each
 * member carries its own label and flags, except DebugSessionStarted, which uses the
 * debug-session-starting attribute with ImplicitByDefault.
 */
using GalleRio.GUI;
using System;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
    [ActivationReasonInfo("Console Windows", ActivationReasonFlags.None)]
    public enum ConsoleActivationReason
    {
        [ActivationReasonInfo("Window Mode Changed", ActivationReasonFlags.DirectUserRequest)]
        MultiWindowModeChanged,
        [DebugSessionStarting(ActivationReasonFlags.ImplicitByDefault)]
        DebugSessionStarted,
        [ActivationReasonInfo("Debug Session Ended", ActivationReasonFlags.DirectUserRequest)]
        DebugSessionEnded,
        [ActivationReasonInfo("Output Channel Opened", ActivationReasonFlags.None)]
        ConsoleChanged,
        [ActivationReasonInfo("Memory Warning Triggered", ActivationReasonFlags.None)]
        MemoryWarningTriggered

    }

}
