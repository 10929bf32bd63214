using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Dravidor.GUI.WPF;
using GalleRio.GUI;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls
{
	/// <summary>
	/// The Tracepoints window of a trace session: each tracepoint of the session (its name, where it
	/// stands, its state on the target, how many events it recorded and when it recorded the last
	/// one, the error that setting it gave) and whether its events are hidden from the event lists.
	/// Selecting tracepoints selects them in the session's navigator, where it has one.
	/// </summary>
	public class TracePointsToolControl : UserControl, IToolWindowBase
	{
		const int RefreshPeriod = 500;

		readonly ListView _List = new ListView();
		readonly TextBlock _Status = new TextBlock { Margin = new Thickness(4) };

		public TracePointsToolControl()
		{
			Controller = new ControllerImpl(this);

			var view = new GridView();
			view.Columns.Add(new GridViewColumn { Header = "Hide events", CellTemplate = CreateHideEventsTemplate() });
			view.Columns.Add(new GridViewColumn { Header = "Tracepoint", DisplayMemberBinding = new Binding(nameof(TracepointRow.Name)) });
			view.Columns.Add(new GridViewColumn { Header = "Location", DisplayMemberBinding = new Binding(nameof(TracepointRow.Location)) });
			view.Columns.Add(new GridViewColumn { Header = "State", DisplayMemberBinding = new Binding(nameof(TracepointRow.State)) });
			view.Columns.Add(new GridViewColumn { Header = "Events", DisplayMemberBinding = new Binding(nameof(TracepointRow.EventCount)) });
			view.Columns.Add(new GridViewColumn { Header = "Last event", DisplayMemberBinding = new Binding(nameof(TracepointRow.LastEvent)) });
			view.Columns.Add(new GridViewColumn { Header = "Error", DisplayMemberBinding = new Binding(nameof(TracepointRow.Error)) });
			_List.View = view;
			_List.SelectionChanged += (s, e) => Controller.OnSelectionChanged(_List.SelectedItems.OfType<TracepointRow>().Select(r => r.Tracepoint).ToArray());

			var panel = new DockPanel();
			DockPanel.SetDock(_Status, Dock.Top);
			panel.Children.Add(_Status);
			panel.Children.Add(_List);
			Content = panel;

			LifetimeBasedTimer.Set(this, RefreshPeriod, Controller.RefreshCounts);
			Controller.SetSession(null);
		}

		static DataTemplate CreateHideEventsTemplate()
		{
			var checkBox = new FrameworkElementFactory(typeof(CheckBox));
			checkBox.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new Binding(nameof(TracepointRow.ShouldHideEvents)) { Mode = BindingMode.TwoWay });
			return new DataTemplate { VisualTree = checkBox };
		}

		public ControllerImpl Controller { get; }

		/// <summary>
		/// Shows the tracepoints of the session that the IDE's tracing started or opened.
		/// </summary>
		public void Initialize(ITraceViewingSession session) => Controller.SetSession(session);

		/// <summary>
		/// Shows what the tracing backend asked for (ITracingGUIHost.DisplayView).
		/// </summary>
		public void ShowView(ShowTracepointsWindowEventArgs request) => Controller.ApplyView(request);

		public class ControllerImpl
		{
			readonly TracePointsToolControl _Control;
			ITraceViewingSession _Session;
			TracepointRow[] _Rows = new TracepointRow[0];

			public ControllerImpl(TracePointsToolControl control)
			{
				_Control = control;
			}

			public void SetSession(ITraceViewingSession session)
			{
				if (_Session?.Tracepoints != null)
					_Session.Tracepoints.TracepointsChanged -= OnTracepointsChanged;
				_Session = session;
				if (_Session?.Tracepoints != null)
					_Session.Tracepoints.TracepointsChanged += OnTracepointsChanged;
				Rebuild();
			}

			void OnTracepointsChanged(object sender, EventArgs e) => _Control.Dispatcher.BeginInvoke(new Action(Rebuild));

			void Rebuild()
			{
				var collection = _Session?.Tracepoints;
				_Rows = (collection?.AllTracepoints ?? new TracepointGroup[0]).Select(t => new TracepointRow(t, collection)).ToArray();
				_Control._List.ItemsSource = _Rows;
				if (_Session == null)
					_Control._Status.Text = "No trace session is running.";
				else if (_Rows.Length == 0)
					_Control._Status.Text = "The trace session has no tracepoints.";
				else
					_Control._Status.Text = _Session.TraceFilePath ?? "";
			}

			/// <summary>
			/// The event counts of a running session change without TracepointsChanged.
			/// </summary>
			internal void RefreshCounts()
			{
				foreach (var row in _Rows)
					row.Refresh();
			}

			/// <summary>
			/// Selects the tracepoint that the request names.
			/// </summary>
			public void ApplyView(ShowTracepointsWindowEventArgs request)
			{
				var row = _Rows.FirstOrDefault(r => r.Tracepoint == request?.SelectedTracepoint);
				if (row != null)
				{
					_Control._List.SelectedItem = row;
					_Control._List.ScrollIntoView(row);
				}
			}

			internal void OnSelectionChanged(TracepointGroup[] tracepoints)
			{
				_Session?.Navigator?.SetSelectedTracepoints(SelectionReason.UserSelection, EventSelectionReason.UserSelection, tracepoints);
			}
		}

		/// <summary>
		/// One row of the list: a tracepoint of the session as it stands now.
		/// </summary>
		public class TracepointRow : ObservableBase
		{
			public readonly TracepointGroup Tracepoint;
			readonly ITracepointCollection _Collection;

			public TracepointRow(TracepointGroup tracepoint, ITracepointCollection collection)
			{
				Tracepoint = tracepoint;
				_Collection = collection;
			}

			public string Name => _Collection?.GetTracepointNameOverride(Tracepoint.TracepointID) ?? Tracepoint.Description ?? Tracepoint.u;
			public string Location => Tracepoint.u;
			public string State => Tracepoint.i_2?.CurrentState.ToString();
			public int EventCount => Tracepoint.i_2?.EventCount ?? 0;
			public string LastEvent => EventCount == 0 ? "" : Tracepoint.i_2.LastEventTime.ToString("HH:mm:ss.fff");
			public string Error => Tracepoint.i_2?.Error?.Message;

			public bool ShouldHideEvents
			{
				get => Tracepoint.ShouldHideEvents;
				set
				{
					Tracepoint.ShouldHideEvents = value;
					OnPropertyChanged(nameof(ShouldHideEvents));
				}
			}

			internal void Refresh()
			{
				OnPropertyChanged(nameof(State));
				OnPropertyChanged(nameof(EventCount));
				OnPropertyChanged(nameof(LastEvent));
				OnPropertyChanged(nameof(Error));
			}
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
