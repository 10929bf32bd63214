/*
 * Host callbacks for the live watch tree: deleting the selection, getting a breakpoint editing
 * context for a row's data, and tracking value presenters.
 */
using System.Windows;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.LiveWatch
{
    public interface ILiveWatchTreeViewHost
    {
        void DeleteSelection();

        VisualGDB.GUI.AdvancedAnalysis.GUI.LiveWatch.LiveWatchToolControl.IBreakpointEditingContext
GetBreakpointEditingContext(object dataContext);

        void OnValuePresenterLoaded(FrameworkElement el, bool loaded);

        void OnValuePresenterDataContextChanged(object oldValue, object newValue);
    }

}
