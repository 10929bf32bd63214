/*
 * Controls trace annotations: highlighting existing tracepoints, showing new ones, choosing a
 * timeframe and suspending annotations. Because it is INotifyPropertyChanged, bindings can follow
 * these values.
 */
using System.ComponentModel;
using VisualGDB.GUI.Portable.Analysis;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
    public interface ITraceAnnotationManager : INotifyPropertyChanged
    {
        bool HighlightExistingTracepoints { get; set; }

        bool ShowNewTracepointAnnotations { get; set; }

        TimeframeItem[] Timeframes { get; }

        TimeframeItem SelectedTimeframe { get; set; }

        bool SuspendAnnotations { get; set; }
    }
}
