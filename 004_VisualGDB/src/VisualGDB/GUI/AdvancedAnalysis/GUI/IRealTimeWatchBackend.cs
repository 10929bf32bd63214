/*
 * Internal contract for the real-time watch backend: it raises events for the session lifecycle,
 * tick calibration, critical errors, preference saving and reparsing, and parses watch requests
 * into realtime data providers. It also exposes time units, the overhead report, presets,
 * completion and preference settings.
 */
using Dravidor.GUI.Portable.SmartTextEditors;
using System;
using System.Collections.Generic;
using VisualGDB.Backend.AdvancedAnalysis;
using VisualGDB.GUI.AdvancedAnalysis.LiveWatch;
using Dravidor.GUI.WPF.SmartTextEditors;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI
{
	internal interface IRealTimeWatchBackend
	{
		event EventHandler SessionStopped;
		event EventHandler SessionResumed;
		event EventHandler SessionEnded;
		event EventHandler ReadyToSavePreferences;
		event TicksCalibratedHandler TicksCalibrated;
		event CriticalErrorHandler CriticalErrorDetected;
		event EventHandler InitCompleted;
		event ReparseFailedWatchesHandler ReparseFailedWatches;

		IRealTimeTimeUnit[] RawTimeUnits { get; }
		bool RealTimeWatchEnabled { get; }
		bool IsSoftwareTracingEnabled { get; }
		IResourceOccupancyDataSource OverflowEventDataSource { get; }
		IRealtimeDataProvider ParseExpression(AdvancedWatchRequest request, bool nonStopParse);
		RealTimeWatchPreferences Preferences { get; set; }
		RawOverheadReport OverheadReport { get; }
		IEnumerable<DynamicRealTimeWatchPreset> DynamicPresets { get; }        
		/// <summary>
		/// This property is write-only, so the period can be set through this interface but not
		/// read back.
		/// </summary>
		ulong UtilizationMeasuringPeriod { set; }
		IBasicCompletionProvider CompletionProvider { get; }
		bool StopOnOverflow { get; set; }
	}
}
