/*
 * Contract for a timed view that handles mouse input: it may adjust the x coordinate in place and
 * set forceMoveOnDrag, supply a floating hint, or handle double-clicks.
 */
using System.Windows.Controls;
using VisualGDB.Backend.AdvancedAnalysis;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch
{
    public interface ITimedContentPresenter
    {
        void FilterMouseCoordinate(System.Windows.Input.MouseEventArgs e, ref long x, out bool forceMoveOnDrag);
        object GetFloatingHint(System.Windows.Input.MouseEventArgs e);
        void HandleMouseDoubleClick(System.Windows.Input.MouseEventArgs e);
    }

    
}
