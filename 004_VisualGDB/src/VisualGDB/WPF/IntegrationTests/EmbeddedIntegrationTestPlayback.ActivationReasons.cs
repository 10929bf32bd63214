/*
 * Activation reasons for the Embedded Integration Tests window: a session starting while recording
 * is implicit by default, while one starting for replay carries no flags.
 */
using GardaTec.Abstractions;
using ZalmeZa.GUI;

namespace VisualGDB.WPF.IntegrationTests
{
    [ActivationReason("Embedded Integration Tests", ActivationReasonFlags.None)]
    public enum IntegrationTestActivationReason
    {
        [ActivationReason("Debug Session Starting (recording tests)", ActivationReasonFlags.ImplicitByDefault)]
        RecordingSessionStarted,

        [ActivationReason("Debug Session Starting (replaying tests)", ActivationReasonFlags.None)]
        PlaybackSessionStarted,
    }
}
