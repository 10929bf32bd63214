/*
 * The hardware tracing window has a single reason, session start, with no flags set.
 */
using GalleRio.GUI;
using Dravidor;
using System.Windows.Controls;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
    [ActivationReasonInfo("Hardware Tracing", ActivationReasonFlags.None)]
    public enum HardwareTracingActivationReason
    {
        [DebugSessionStarting(ActivationReasonFlags.None)]
        SessionStarted
    }

}
