/*
 * Contract for the plotting controller: it exposes the graph viewer and view settings such as
 * scale mode, scale lock, legend, row height and update suspension. StartPlottingVariable plots a
 * scalar live watch node for an associated view and returns a graph handle.
 */
using VisualGDBExtensibility.LiveWatch;
using System.Windows;

namespace VisualGDB.GUI.AdvancedAnalysis.LiveWatch
{
    public interface IPlottingController
    {
        GraphView Viewer { get; }
        bool HasNoGraphs {
			get;
		}
		bool ShowGraphArea {
			get; set;
		}

		ScaleMode ScaleMode {
			get; set;
		}
		bool SuspendGraphUpdating {
			get; set;
		}

		bool CanZoomOut {
			get;
		}
		bool LockScale {
			get; set;
		}
		bool ShowLegend {
			get; set;
		}
		GridLength GraphRowHeight {
			get; set;
		}		
		IScalarVariableGraphHandle StartPlottingVariable(IScalarLiveWatchNode node, object associatedView);
		ICheckableFunction[] RangeFunctions { get; }

    }

}
