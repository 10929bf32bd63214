using Dravidor;
using System.Windows.Controls;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
    /// <summary>
    /// Activation reasons for the raw terminal, with categories that set how strongly each one
    /// brings it forward.
    /// </summary>
    [ActivationDisplay("Raw Terminal", ActivationCategory.Normal)]
    public enum RawTerminalActivationReason
    {
        [ActivationCategoryAttribute(ActivationCategory.High)]
        SessionStarting,
        /// <summary>
        /// Reconnects after FLASH programming.
        /// </summary>
        [ActivationDisplay("Reconnect after FLASH programming", ActivationCategory.Normal)]
        AutoReconnect
    }
}
