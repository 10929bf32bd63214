using GardaTec.Abstractions;
using ZalmeZa.GUI;
using Dravidor;
using System.Windows.Controls;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
    [ActivationReason("Hardware Tracing", ActivationReasonFlags.None)]
    public enum HardwareTracingActivationReason
    {
        /// <summary>
        /// Starting a tracing session uses the normal category.
        /// </summary>
        [DebugSessionStarting(ActivationReasonFlags.None)]
        SessionStarted
    }

}
