/*
 * Activation reasons for the raw terminal window, grouped under one label: one tied to the start
 * of a debug session and one for reconnecting after flash programming.
 */
using GalleRio.GUI;
using Dravidor;
using System.Windows.Controls;

namespace GardaTec.Terminal.LowLevel
{
    [ActivationReasonInfo("Raw Terminal", ActivationReasonFlags.None)]
    public enum RawTerminalActivationReason
    {
        [DebugSessionStarting(ActivationReasonFlags.ImplicitByDefault)]
        SessionStarting,
        [ActivationReasonInfo("Reconnect after FLASH programming", ActivationReasonFlags.None)]
        Reconnect
    }
}
