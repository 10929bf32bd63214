using Dravidor;
using System.Windows.Controls;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
    /// <summary>
    /// The attributes set how strongly each reason brings the window to the front.
    /// </summary>
    [ActivationDisplay("GDB Session", ActivationCategory.Normal)]
    public enum GDBSessionActivationReason
    {
        /// <summary>
        /// A session that is starting gets the highest category.
        /// </summary>
        [ActivationCategoryAttribute(ActivationCategory.Highest)]
        SessionStarting,
        [ActivationDisplay("Operation Progress Displayed", ActivationCategory.Normal)]
        ProgressDisplayed
    }
}
