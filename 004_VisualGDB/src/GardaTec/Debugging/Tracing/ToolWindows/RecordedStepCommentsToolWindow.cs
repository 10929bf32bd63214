/*
 * Shows the saved step comment for the trace event currently selected in a trace view. ModelImpl
 * builds its own control and listens for selection changes on the view's TraceEvents. It also
 * tracks whether the control is visible. On either signal it looks up the comment by the event's
 * serial number in the active solution's tracepoint list and publishes it through Comment.
 * Reference clicks in the comment viewer go from the control to the model and then to the host's
 * tracing GUI.
 */
using System;
using System.ComponentModel;
using System.Windows.Controls;
using GardaTec.Editor;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Theming;
using ZalmeZa.FileFormats.TraceFiles;
using ZalmeZa.PortableCrashDumps.CrossPlatformDebuggerAPI.Breakpoints;
using ZalmeZa.PortableCrashDumps.CrossPlatformDebuggerAPI.EventsAndContext;

namespace GardaTec.Debugging.Tracing.ToolWindows
{
    public class WorkspaceLevelTimelinePreferences
    {
        public long TicksPerSecond;
        public bool UseRelativeTimestamps;
        public TracepointTimestampFormat TimestampFormat;
    }

    public partial class RecordedStepCommentsToolWindow: UserControl
    {

        /// <summary>
        /// Model is assigned before InitializeComponent, so it is already set while the
        /// markup-defined elements are built.
        /// </summary>
        public RecordedStepCommentsToolWindow(ModelImpl model)
        {
            Model = model;
            InitializeComponent();
        }

        public ModelImpl Model { get; }

        private void StructuredTraceCommentViewer_ReferenceClicked(object sender, ReferenceClickedEventArgs e)
        {
            try
            {
                // The model passes the click on to the host's tracing GUI, when there is one.
                Model.HandleReferenceClick(e);
            }
            catch
            {

            }
        }

        public class ModelImpl : PromptViewModelBase, IPortableToolWindow, ILineProvider, IDisposable
        {
            private readonly RecordedStepCommentsToolWindow _Control;
            private readonly ISimplifiedObservableTraceEventView _View;
            private readonly IGenericIDEWithGUI _Host;
            bool _IsVisible;
            /// <summary>
            /// The model creates its control and passes itself in, so each model owns exactly one
            /// control.
            /// </summary>
            public ModelImpl(IGenericIDEWithGUI host, DocumentHost parentNode, ISimplifiedObservableTraceEventView view)
                : base(LoggerExtensions.ResolveVariable(parentNode, "RecordedStepCommentsToolWindow")) 
            {
                _View = view;
                _Host = host;
                _Control = new RecordedStepCommentsToolWindow(this);
                _View.TraceEvents.PropertyChanged += TraceEvents_PropertyChanged;
                // When the control becomes visible, the comment is refreshed, because
                // UpdateComment ignores selection changes while the control is hidden.
                PortableSimpleControl.MonitorVisibility(_Control, (isVisible)=> 
                {
                    _IsVisible = isVisible;
                    if (isVisible)
                        UpdateComment();
                });
            }

            private void TraceEvents_PropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                // Only a change of SelectedEvent causes a lookup; other property changes are
                // ignored.
                if (e.PropertyName == "SelectedEvent")
                    UpdateComment();
            }

            private void UpdateComment()
            {
                // While hidden the lookup is skipped, and the visibility callback catches up
                // later.
                if(!_IsVisible)
                    return;

                var selectedEvent = _View.TraceEvents.SelectedEvent;
                StepCommentStore tracepointList = _Host.IDE.CurrentActiveSolution?.TracepointList;
                // With no selected event or no active solution, the comment is cleared to null.
                if (selectedEvent == null || tracepointList == null) 
                    Comment = null;
                else
                    Comment = tracepointList.FindCommentOptionsBySerialNumber(selectedEvent.SerialNumber);
            }


            public StepComment Comment
            {
                get => _Comment;
                // The change notification is raised on every assignment, even when the value is
                // unchanged.
                private set
                {
                    _Comment = value;
                    OnPropertyChanged(nameof(Comment));
                }
            }
            StepComment _Comment;

            public IEnumColorManager TokenColors => _Host.TokenColors;

            #region IPortableToolWindow
            public event EventHandler TitleChanged;
            public string Name => "Saved Comments";

            public object Icon => null;

            public object Control => _Control;

            public event EventHandler RequestActivation;
            public event EventHandler RequestClose;

            public void OnFocusStateChanged(FocusState newState)
            {
            }
            #endregion

            public override void Dispose()
            {
                // This removes the handler attached in the constructor, so the view stops calling
                // into this model.
                _View.TraceEvents.PropertyChanged -= TraceEvents_PropertyChanged;
                base.Dispose();
            }

            internal void HandleReferenceClick(ReferenceClickedEventArgs e)
            {
                // If the host has no tracing GUI, the click does nothing.
                _Host.TracingGUI?.GoToStructuredReference(e);
            }
        }
    }
}
