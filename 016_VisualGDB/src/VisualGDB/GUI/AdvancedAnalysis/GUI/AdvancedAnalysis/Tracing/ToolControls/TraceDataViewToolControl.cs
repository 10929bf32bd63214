using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using GalleRio.CppEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls
{
	/// <summary>
	/// A trace data view opened as a document (TraceDataViewFactory): one row per traced event,
	/// one column per index of the view, as the session's view manager loads them. While the trace
	/// that the view belongs to is not being replayed, the window shows why instead
	/// (InactiveMessage). The rows are loaded again each time the manager finishes indexing.
	/// </summary>
	public class TraceDataViewToolControl : UserControl, ITraceDataViewPresenter
	{
		readonly ListView _List = new ListView();
		readonly TextBlock _Status = new TextBlock { Margin = new Thickness(4) };

		public TraceDataViewToolControl(IFontsAndColorsReader colors)
		{
			Controller = new ControllerImpl(this);

			var settings = colors?.GetOutputWindowVisualSettings();
			if (settings?.Font != null)
			{
				_List.FontFamily = new System.Windows.Media.FontFamily(settings.Value.Font.FontFamily.Name);
				_List.FontSize = settings.Value.Font.SizeInPoints * 96.0 / 72.0;
			}
			if (settings?.TextColors.Foreground != null)
				_List.Foreground = settings.Value.TextColors.Foreground;

			var panel = new DockPanel();
			DockPanel.SetDock(_Status, Dock.Top);
			panel.Children.Add(_Status);
			panel.Children.Add(_List);
			Content = panel;
			Controller.Reload();
		}

		public ControllerImpl Controller { get; }

		public class ControllerImpl
		{
			readonly TraceDataViewToolControl _Control;
			ITraceIndexCollection _Data;
			ITraceDataViewManager _Manager;
			string _InactiveMessage;

			public ControllerImpl(TraceDataViewToolControl control)
			{
				_Control = control;
			}

			/// <summary>
			/// The view shown: its indexes are the columns.
			/// </summary>
			public ITraceIndexCollection Data
			{
				get => _Data;
				set
				{
					if (_Manager != null)
						_Manager.IndexingCompleted -= Manager_IndexingCompleted;
					_Data = value;
					_Manager = value?.Manager;
					if (_Manager != null)
						_Manager.IndexingCompleted += Manager_IndexingCompleted;
					Reload();
				}
			}

			/// <summary>
			/// Why no data is shown (the trace is not being replayed); null when the view is live.
			/// </summary>
			public string InactiveMessage
			{
				get => _InactiveMessage;
				set
				{
					_InactiveMessage = value;
					Reload();
				}
			}

			void Manager_IndexingCompleted(object sender, EventArgs e) => _Control.Dispatcher.BeginInvoke(new Action(Reload));

			internal void Reload()
			{
				var list = _Control._List;
				if (_InactiveMessage != null || _Data == null || _Manager == null)
				{
					list.ItemsSource = null;
					list.View = null;
					_Control._Status.Text = _InactiveMessage ?? "No trace data view is open.";
					return;
				}

				TraceIndex2[] indexes = _Data.Indexes ?? new TraceIndex2[0];
				var view = new GridView();
				view.Columns.Add(new GridViewColumn { Header = "#", DisplayMemberBinding = new Binding(nameof(Row.Number)) });
				view.Columns.Add(new GridViewColumn { Header = "Event", DisplayMemberBinding = new Binding(nameof(Row.Name)) });
				for (int i = 0; i < indexes.Length; i++)
					view.Columns.Add(new GridViewColumn { Header = "Index " + (i + 1), DisplayMemberBinding = new Binding(nameof(Row.Values) + "[" + i + "]") });
				list.View = view;

				IndexedTraceDataRow[] rows = _Manager.LoadData(indexes) ?? new IndexedTraceDataRow[0];
				list.ItemsSource = rows.Select(r => new Row(r)).ToArray();
				_Control._Status.Text = _Data.Title + ": " + rows.Length + " event(s)";
			}
		}

		/// <summary>
		/// One event of the view with the formatted value of each of its indexes.
		/// </summary>
		public class Row
		{
			public readonly IndexedTraceDataRow Data;

			public Row(IndexedTraceDataRow data)
			{
				Data = data;
			}

			public int Number => Data.Event == null ? 0 : Data.Event.SerialNumber + 1;
			public string Name => Data.Event?.UserFriendlyName;
			public string[] Values => Data.Cells.Select(c => c.FormattedValue).ToArray();
		}
	}
}
