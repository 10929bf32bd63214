/*
 * Lists the reasons a console window may be activated, grouped under a "Console Windows" category.
 * Each value's attribute gives its label and flags. Changing the window mode and ending a debug
 * session count as direct user requests. A starting session is implicit by default, and the other
 * reasons carry no flags.
 */
using GardaTec.Abstractions;
using ZalmeZa.GUI;
using System;

namespace VisualGDB.GUI.Portable.ToolWindows
{
	[ActivationReason("Console Windows", ActivationReasonFlags.None)]
    public enum ConsoleActivationReason
    {
        [ActivationReason("Window Mode Changed", ActivationReasonFlags.DirectUserRequest)]
        MultiWindowModeChanged,

        [DebugSessionStarting(ActivationReasonFlags.ImplicitByDefault)]
        DebugSessionStarted,

        [ActivationReason("Debug Session Ended", ActivationReasonFlags.DirectUserRequest)]
        DebugSessionEnded,

        [ActivationReason("Output Channel Opened", ActivationReasonFlags.None)]
        ConsoleChanged,

        [ActivationReason("Memory Warning Triggered", ActivationReasonFlags.None)]
        MemoryWarningTriggered,
    }
}
