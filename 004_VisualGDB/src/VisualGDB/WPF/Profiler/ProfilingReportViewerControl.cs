using System;
using System.Windows;
using System.Windows.Controls;
using LanlaLix;
using LanlaLix.GUI;
using LanlaLix.Logic;

namespace VisualGDB.WPF.Profiler
{
	/// <summary>
	/// The viewer of a profiling report (the report pane's editor): the report's call tree in a
	/// function tree, sorted as chosen; a double click on a function asks (GoToLocation) for its
	/// source.
	/// </summary>
	public class ProfilingReportViewerControl : UserControl, IDisposable
	{
		readonly TextBlock _State = new TextBlock { Margin = new Thickness(4), TextWrapping = TextWrapping.Wrap };
		readonly ComboBox _SortMode = new ComboBox { Margin = new Thickness(4), ItemsSource = Enum.GetValues(typeof(FunctionTreeSortMode)) };
		readonly FunctionTreeViewer _Functions = new FunctionTreeViewer { Margin = new Thickness(4) };
		ProfilerReportFile _Report;

		public event Action<FunctionTreeViewer, AddressInfo> GoToLocation;

		public ProfilingReportViewerControl()
		{
			_SortMode.SelectedItem = _Functions.SortMode;
			_SortMode.SelectionChanged += (s, e) => _Functions.SortMode = (FunctionTreeSortMode)_SortMode.SelectedItem;
			_Functions.GoToLocation += (viewer, location) => GoToLocation?.Invoke(viewer, location);

			DockPanel.SetDock(_State, Dock.Top);
			DockPanel.SetDock(_SortMode, Dock.Top);
			var panel = new DockPanel();
			panel.Children.Add(_State);
			panel.Children.Add(_SortMode);
			panel.Children.Add(_Functions);
			Content = panel;
		}

		/// <summary>
		/// Shows a report (null: none). The control does not own it: the pane disposes it.
		/// </summary>
		public void SetReportFile(ProfilerReportFile report)
		{
			_Report = report;
			_Functions.ShowNodes(null);
			if (report == null)
			{
				_State.Text = "";
				return;
			}

			_State.Text = report.Name;
			try
			{
				_Functions.ShowNodes(report.GetNodeList(null));
			}
			catch (Exception ex)
			{
				_State.Text = report.Name + ": " + ex.Message;
			}
		}

		public void Dispose()
		{
			_Report = null;
			_Functions.ShowNodes(null);
		}
	}
}
