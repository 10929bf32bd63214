/*
 * Backend contract behind the real-time watch view. It parses watch expressions into data
 * providers and exposes time units, overhead, overflow data, presets, completion and preferences.
 * It reports session stop, resume and end, initialization, tick calibration, critical errors, save
 * points and reparse requests through events.
 */
using System;
using System.Collections.Generic;

namespace VisualGDB.GUI.AdvancedAnalysis
{
    namespace GUI.AdvancedAnalysis.RealTimeWatch
    {
        internal interface IRealTimeWatchBackend
        {
            Backend.AdvancedAnalysis.IRealTimeTimeUnit[] RawTimeUnits { get; }

            bool RealTimeWatchEnabled { get; }

            bool IsSoftwareTracingEnabled { get; }

            Backend.AdvancedAnalysis.IResourceOccupancyDataSource OverflowEventDataSource { get; }

            event EventHandler SessionStopped;

            event EventHandler SessionResumed;

            Backend.AdvancedAnalysis.IRealtimeDataProvider ParseExpression(Backend.AdvancedAnalysis.AdvancedWatchRequest request, bool nonStopParse);

            event EventHandler SessionEnded;

            Backend.AdvancedAnalysis.RealTimeWatchPreferences Preferences { get; set; }

            event EventHandler ReadyToSavePreferences;

            RawOverheadReport OverheadReport { get; }

            event TicksCalibratedHandler TicksCalibrated;

            event CriticalErrorHandler CriticalErrorDetected;

            System.Collections.Generic.IEnumerable<VisualGDB.Backend.AdvancedAnalysis.DynamicRealTimeWatchPreset> DynamicPresets { get; }

            /// <summary>
            /// Set-only: callers can push the measuring period through this member but cannot read
            /// it back.
            /// </summary>
            ulong UtilizationMeasuringPeriod { set; }

            event EventHandler InitCompleted;

            event ReparseFailedWatchesHandler ReparseFailedWatches;

            Dravidor.GUI.WPF.SmartTextEditors.IBasicCompletionProvider CompletionProvider { get; }

            bool StopOnOverflow { get; set; }
        }

    }
}
