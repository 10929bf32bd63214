/*
 * Interfaces for checkable functions and for scalar graph data, which exports all its values as
 * SimpleGraphValue arrays and carries a live-watch formatter.
 */
using VisualGDBExtensibility;
using VisualGDBExtensibility.LiveWatch;

namespace VisualGDB.GUI.AdvancedAnalysis.LiveWatch {
    public interface ICheckableFunction {
        bool IsChecked { get; set; }
    }

    public interface IScalarVariableGraphData {
        SimpleGraphValue[] ExportAllData();

        VisualGDBExtensibility.LiveWatch.ILiveWatchFormatter Formatter { get; }
    }
}
