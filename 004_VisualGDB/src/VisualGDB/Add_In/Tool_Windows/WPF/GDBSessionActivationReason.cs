/*
 * Activation reasons for the GDB session window: session start, flagged RequiresControlInstance,
 * and display of operation progress.
 */
using GalleRio.GUI;
using Dravidor;
using System.Windows.Controls;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
    [ActivationReasonInfo("GDB Session", ActivationReasonFlags.None)]
    public enum GDBSessionActivationReason
    {
        [DebugSessionStarting(ActivationReasonFlags.RequiresControlInstance)]
        SessionStarting,
        [ActivationReasonInfo("Operation Progress Displayed", ActivationReasonFlags.None)]
        ProgressDisplayed
    }
}
