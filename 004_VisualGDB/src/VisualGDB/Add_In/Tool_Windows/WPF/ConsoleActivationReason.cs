using GardaTec.Abstractions;
using ZalmeZa.GUI;
using System;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
    /// <summary>
    /// The categories set how strongly each event brings the console window to the front.
    /// </summary>
    [ActivationReason("Console Windows", ActivationReasonFlags.None)]
    public enum ConsoleActivationReason
    {
        /// <summary>
        /// Changing the window mode is a low-category event.
        /// </summary>
        [ActivationReason("Window Mode Changed", ActivationReasonFlags.DirectUserRequest)]
        MultiWindowModeChanged,
        /// <summary>
        /// A starting debug session is the high-category event here.
        /// </summary>
        [DebugSessionStarting(ActivationReasonFlags.ImplicitByDefault)]
        DebugSessionStarted,
        [ActivationReason("Debug Session Ended", ActivationReasonFlags.DirectUserRequest)]
        DebugSessionEnded,
        [ActivationReason("Output Channel Opened", ActivationReasonFlags.None)]
        ConsoleChanged,
        [ActivationReason("Memory Warning Triggered", ActivationReasonFlags.None)]
        MemoryWarningTriggered

    }

}
