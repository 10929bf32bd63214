using System;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
    /// <summary>
    /// The categories set how strongly each event brings the console window to the front.
    /// </summary>
    [ActivationDisplay("Console Windows", ActivationCategory.Normal)]
    public enum ConsoleActivationReason
    {
        /// <summary>
        /// Changing the window mode is a low-category event.
        /// </summary>
        [ActivationDisplay("Window Mode Changed", ActivationCategory.Low)]
        MultiWindowModeChanged,
        /// <summary>
        /// A starting debug session is the high-category event here.
        /// </summary>
        [ActivationCategoryAttribute(ActivationCategory.High)]
        DebugSessionStarted,
        [ActivationDisplay("Debug Session Ended", ActivationCategory.Low)]
        DebugSessionEnded,
        [ActivationDisplay("Output Channel Opened", ActivationCategory.Normal)]
        ConsoleChanged,
        [ActivationDisplay("Memory Warning Triggered", ActivationCategory.Normal)]
        MemoryWarningTriggered

    }

}
