/*
 * Observable controller for editing tracepoints: BeginAddingNewTracepoints returns a
 * new-tracepoint controller, and FinishAddingNewTracepoints applies or discards the additions
 * depending on its flag. It also exposes a configurator and popup configurators, preview and
 * display filters, and navigation to the selected tracepoint or the error source. It gives the
 * name and detail text of the current tracepoint and sets the folder for new tracepoints.
 */
using ZalmeZa.FileFormats.TraceFiles;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Configuration;
using System.ComponentModel;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
    public interface ITracepointEditController : INotifyPropertyChanged
    {
        bool MustDisplay { get; }
        string CompletionPrompt { get; }
        void Complete(bool apply);
        INewTracepointController NewTracepointController { get; }
        ITraceItemConfigurator Configurator { get; }
        /// <summary>
        /// The request may be omitted, in which case it defaults to null.
        /// </summary>
        INewTracepointController BeginAddingNewTracepoints(NewTracepointRequest rq = null);
        void FinishAddingNewTracepoints(bool apply);
        void ClearPendingChangesForDeletedTracepoints(PersistentTracepointLocation[] locations);
        void ResetSettingsForEditedTracepoint();
        void GoToSelectedTracepoint();
        bool PreviewTracepointLocations { get; set; }
        IPopupTracepointConfigurator CreatePopupConfigurator(ILiveTracepointInfo tracepoint, PlaceholderContext rq = null);
        void GoToErrorSource();
        bool ShowFavoriteItemsOnly { get; set; }
        bool ShowCheckedItemsOnly { get; set; }
        string TracepointName { get; }
        string TracepointDetail { get; }
        bool TracepointDetailIsAnErrorLink { get; }

		void SetFolderForNewTracepoints(TracepointFolder folder);
    }
}
