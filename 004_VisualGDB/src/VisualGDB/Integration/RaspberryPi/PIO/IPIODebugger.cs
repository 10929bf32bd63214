/*
 * Contract for debugging PIO state machines: watches, current state, stepping, break-in requests,
 * span highlighting, collected-data discard and signal overrides.
 */
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Watch;

namespace VisualGDB.Integration.RaspberryPi.PIO
{
    public interface IPIODebugger
    {
        AdvancedWatchCollection<PIOWatchItemBase> Watches { get; }
        PIOState State { get; }
        bool PauseWithCPU { get; set; }
        StateMachineHandling HandlingWhenTargetRunning { get; set; }

        /// <summary>
        /// The step count is an int, so a single call can advance by more than one step.
        /// </summary>
        void Step(int stepCount);
        void ProcessPeriodicEvents();
        /// <summary>
        /// Takes a uint mask rather than a single index, so one call can select several targets at
        /// once.
        /// </summary>
        void EnableAndStartDebuggingPIOs(uint mask);
        ExpressionDataProviderBase OverflowDataSource { get; }
        bool ShowFavoritesOnly { get; set; }
        bool HighlightCodeLocations { get; set; }
        SpanHighlightingController HighlightedSpans { get; }
        /// <summary>
        /// Takes a signed delta, so the highlight can move in either direction.
        /// </summary>
        void MoveHighlight(int delta);
        void DiscardCollectedData();
        void RequestTargetBreakIn();
        EmbeddedDebugSubsystemPreferences.PIOSignalOverride[] SignalOverrides { get; set; }
        ComputedSignalOverride[] ComputedOverrides { get; }
        int SignalOverrideCount { get; }
    }
}
