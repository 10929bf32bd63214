/*
 * Host contract for trace item configurators: it holds row updating through a disposable, begins
 * and ends view-reference editing with a commit flag, and navigates to items.
 */
using System;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Configuration
{
    public interface ITraceItemConfiguratorHost
    {
        System.IDisposable HoldRowUpdating();
        void BeginEditingViewReferences(ConfigurableTraceItemBase wrapper, ITraceableDataItemViewWithReferences innerItem);
        void GoToItem(ConfigurableTraceItemBase item);
        void EndEditingViewReferences(bool commit);
    }
}
