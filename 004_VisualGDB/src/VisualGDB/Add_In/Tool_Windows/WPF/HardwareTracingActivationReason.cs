using Dravidor;
using System.Windows.Controls;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
    [ActivationDisplay("Hardware Tracing", ActivationCategory.Normal)]
    public enum HardwareTracingActivationReason
    {
        /// <summary>
        /// Starting a tracing session uses the normal category.
        /// </summary>
        [ActivationCategoryAttribute(ActivationCategory.Normal)]
        SessionStarted
    }

}
