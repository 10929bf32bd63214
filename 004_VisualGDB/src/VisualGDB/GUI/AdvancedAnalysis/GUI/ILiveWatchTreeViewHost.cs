/*
 * Callbacks a live watch tree view uses: deleting the selection, getting a breakpoint editing
 * context for a data context, and tracking the loading and data context changes of value
 * presenters.
 */
using System.Windows.Controls;
using VisualGDB.Backend.AdvancedAnalysis;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI
{
    public interface ILiveWatchTreeViewHost
    {
        void DeleteSelection();
        ILiveWatchBreakpointEditingContext GetBreakpointEditingContext(object dataContext);
        void OnValuePresenterLoaded(System.Windows.FrameworkElement el, bool loaded);
        void OnValuePresenterDataContextChanged(object oldValue, object newValue);
    }
}
