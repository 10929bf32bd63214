/*
 * Interfaces for a tracing session. An event navigator holds the selected tracepoints and events,
 * raises change notifications and can be attached to an event list. Alongside it are a session
 * stopper, a lookup for tracepoint name overrides, and a user-facing fix described by a title, two
 * description lines, checkbox text and button text.
 */
using ZalmeZa.FileFormats.TraceFiles;
using System;
using System.ComponentModel;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
    public interface ITraceEventNavigator : INotifyPropertyChanged
    {
        bool CanNavigate { get; }
        void Navigate(NavigationMode mode, NavigationDirection direction);
        string CurrentEventLabel { get; }
        TracepointGroup[] SelectedTracepoints { get; }
        ITraceEvent[] SelectedEvents { get; }
        bool SelectedTracepointsHaveNoEvents { get; }
        void SetSelectedTracepoints(SelectionReason reason, EventSelectionReason eventSelectionReason, params TracepointGroup[] tracepoints);
        void SetSelectedEvents(EventSelectionReason reason, bool selectedTracepointsHaveNoEvents, params ITraceEvent[] events);
        event EventHandler<SelectedTracepointsChangedArgs> SelectedTracepointsChanged;
        event EventHandler<NavigatorSelectionEventArgs> SelectedEventsChanged;
        EventListView AttachedEventList { get; set; }
        event EventHandler AttachedEventListChanged;
    }

    public interface ITraceSessionStopper
    {
        void StopSession();
    }

    public interface ITracepointRenamer
    {
        /// <summary>
        /// Returns the name override kept for the given tracepoint location.
        /// </summary>
        string GetTracepointNameOverride(PersistentTracepointLocation tracepoint);
    }

    public interface ITracingSessionFix
    {
        string Title { get; }
        string DescriptionLine1 { get; }
        string DescriptionLine2 { get; }
        string CheckboxText { get; }
        string ButtonText { get; }
        /// <summary>
        /// Receives whether the checkbox labelled by CheckboxText was ticked.
        /// </summary>
        void Apply(bool checkboxIsChecked);
    }

}
