using System;
using System.Collections.ObjectModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Dravidor.GUI.WPF;
using GalleRio.GUI;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;
using ZalmeZa.FileFormats.TraceFiles;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls
{
	/// <summary>
	/// The Trace Data window of a trace session: the events that its tracepoints recorded, in the
	/// order they came (number, time since the session started, tracepoint, recorded values), new
	/// ones added while the session runs. Selecting an event selects it in the session's navigator,
	/// where it has one.
	/// </summary>
	public class TraceDataToolControl : UserControl, IToolWindowBase
	{
		const int RefreshPeriod = 500;

		readonly ListView _List = new ListView();
		readonly TextBlock _Status = new TextBlock { Margin = new Thickness(4) };

		public TraceDataToolControl()
		{
			Controller = new ControllerImpl(this);

			var view = new GridView();
			view.Columns.Add(new GridViewColumn { Header = "#", DisplayMemberBinding = new Binding(nameof(EventRow.Number)) });
			view.Columns.Add(new GridViewColumn { Header = "Time", DisplayMemberBinding = new Binding(nameof(EventRow.Time)) });
			view.Columns.Add(new GridViewColumn { Header = "Tracepoint", DisplayMemberBinding = new Binding(nameof(EventRow.Name)) });
			view.Columns.Add(new GridViewColumn { Header = "Data", DisplayMemberBinding = new Binding(nameof(EventRow.Data)) });
			_List.View = view;
			_List.SelectionChanged += (s, e) => Controller.OnSelectionChanged((_List.SelectedItem as EventRow)?.Event);

			var panel = new DockPanel();
			DockPanel.SetDock(_Status, Dock.Top);
			panel.Children.Add(_Status);
			panel.Children.Add(_List);
			Content = panel;

			LifetimeBasedTimer.Set(this, RefreshPeriod, Controller.ReadNewEvents);
			Controller.SetSession(null);
		}

		public ControllerImpl Controller { get; }

		/// <summary>
		/// Shows the events of the session that the IDE's tracing started or opened.
		/// </summary>
		public void Initialize(ITraceViewingSession session) => Controller.SetSession(session);

		/// <summary>
		/// Shows what the tracing backend asked for (ITracingGUIHost.DisplayView).
		/// </summary>
		public void ShowView(ShowTraceDataWindowEventArgs request) => Controller.ApplyView(request);

		public class ControllerImpl
		{
			readonly TraceDataToolControl _Control;
			readonly ObservableCollection<EventRow> _Rows = new ObservableCollection<EventRow>();
			ITraceViewingSession _Session;
			TraceEventIterator _Iterator;

			public ControllerImpl(TraceDataToolControl control)
			{
				_Control = control;
				_Control._List.ItemsSource = _Rows;
			}

			public void SetSession(ITraceViewingSession session)
			{
				_Session = session;
				_Iterator = session?.IterateAllEvents();
				_Rows.Clear();
				ReadNewEvents();
			}

			/// <summary>
			/// Adds the events recorded since the last read (the iterator finds them by stepping on
			/// from the end it reached).
			/// </summary>
			internal void ReadNewEvents()
			{
				if (_Iterator != null)
					for (var evt = _Iterator.Step(NavigationDirection.Forward); evt != null; evt = _Iterator.Step(NavigationDirection.Forward))
						_Rows.Add(new EventRow(evt));

				if (_Session == null)
					_Control._Status.Text = "No trace session is running.";
				else
					_Control._Status.Text = _Rows.Count + " event(s)";
			}

			/// <summary>
			/// The window shows one view of the events; a request only brings it up to date.
			/// </summary>
			public void ApplyView(ShowTraceDataWindowEventArgs request) => ReadNewEvents();

			internal void OnSelectionChanged(ITraceEvent evt)
			{
				if (evt != null)
					_Session?.Navigator?.SetSelectedEvents(EventSelectionReason.UserSelection, false, evt);
			}
		}

		/// <summary>
		/// One recorded event: its values are the "item=value" fields of its data, tab-separated.
		/// </summary>
		public class EventRow
		{
			public readonly ITraceEvent Event;

			public EventRow(ITraceEvent evt)
			{
				Event = evt;
			}

			public int Number => Event.SerialNumber + 1;
			public string Time => Event.ProcessingTimestamp.ToString(@"hh\:mm\:ss\.fff");
			public string Name => Event.UserFriendlyName;
			public string Data => Event.Data == null ? "" : Encoding.UTF8.GetString(Event.Data).Replace("\t", ", ");
		}

		public event EventHandler<TitleChangedEventArgs> TitleChanged;

		bool IToolWindowBase.IsEnabled => IsEnabled;

		public void OnToolWindowActivating()
		{
		}

		public void OnWindowDisablingFromArbitraryThread()
		{
		}

		public void OnShownViaMenuCommand()
		{
		}

		public void OnToolWindowClosed()
		{
		}

		public void OnToolWindowVisibilityChanged(bool isVisible)
		{
		}

		public void SetLoadInProgressStatus(bool loadInProgress)
		{
		}
	}
}
