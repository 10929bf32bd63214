using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GalleRio.GUI;
using VisualGDB.Backend.LinuxProfiler.CoverageReportReader;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	/// <summary>
	/// The Live Tracing window of an embedded session that traces the instructions it runs (AddIn
	/// hands it the session and the session's tracing client when one starts): for the source file
	/// asked for, the files that the trace knows under that name and how many of their lines with
	/// code ran, and how often, as the trace stood at the last stop of the target.
	/// </summary>
	public class LiveTracingToolControl : UserControl, IToolWindowBase
	{
		readonly TextBlock _State = new TextBlock { Margin = new Thickness(4), TextWrapping = TextWrapping.Wrap };
		readonly TextBox _File = new TextBox { Margin = new Thickness(4) };
		readonly ListBox _Files = new ListBox { Margin = new Thickness(4) };
		GdbCompletionHost _Session;
		ICoverageFunctionFinder _TracingClient;

		public LiveTracingToolControl()
		{
			var show = new Button { Content = "Show", Margin = new Thickness(4) };
			show.Click += (s, e) => Refresh();
			DockPanel.SetDock(show, Dock.Right);
			var fileRow = new DockPanel();
			fileRow.Children.Add(show);
			fileRow.Children.Add(_File);

			DockPanel.SetDock(_State, Dock.Top);
			DockPanel.SetDock(fileRow, Dock.Top);
			var panel = new DockPanel();
			panel.Children.Add(_State);
			panel.Children.Add(fileRow);
			panel.Children.Add(_Files);
			Content = panel;
			_State.Text = "No debug session with instruction tracing is running.";
		}

		/// <summary>
		/// Follows the session that started and its tracing client: the shown file is read again
		/// at every stop of the target.
		/// </summary>
		public void AttachTracingClient(GdbCompletionHost session, ICoverageFunctionFinder tracingClient)
		{
			Detach();
			_Session = session;
			_TracingClient = tracingClient;
			if (session?.Session != null)
			{
				session.Session.StopReceived += OnStopReceived;
				session.Session.SessionEnded += OnSessionEnded;
			}
			Dispatcher.BeginInvoke(new Action(() =>
			{
				_State.Text = tracingClient == null ? "The session does not trace instructions." : "Enter a source file name to see how much of it ran.";
				Refresh();
			}));
		}

		void Detach()
		{
			var old = _Session;
			_Session = null;
			_TracingClient = null;
			if (old?.Session != null)
			{
				old.Session.StopReceived -= OnStopReceived;
				old.Session.SessionEnded -= OnSessionEnded;
			}
		}

		void OnStopReceived(ResponseSession session, ItemEventArgs args) => Dispatcher.BeginInvoke(new Action(Refresh));

		void OnSessionEnded(ResponseSession session)
		{
			Detach();
			Dispatcher.BeginInvoke(new Action(() => _State.Text = "The debug session has ended; the last reading is shown."));
		}

		void Refresh()
		{
			var client = _TracingClient;
			string file = _File.Text.Trim();
			if (client == null || file.Length == 0)
				return;

			try
			{
				var files = client.GetFunctionsInPotentiallyMatchingFiles(file) ?? new System.Collections.Generic.List<FileLineList>();
				_Files.ItemsSource = files.Select(Describe).ToArray();
				if (files.Count == 0)
					_State.Text = "The trace knows no file named " + file + ".";
			}
			catch (Exception ex)
			{
				_State.Text = "Failed to read the trace: " + ex.Message;
			}
		}

		static string Describe(FileLineList file)
		{
			var lines = file.Lines ?? new LineEntry[0];
			var withCode = lines.Where(l => l.Runs >= 0).ToArray();
			int ran = withCode.Count(l => l.Runs > 0);
			long runs = withCode.Sum(l => l.Runs);
			return string.Format("{0}: {1} of {2} lines with code ran ({3} runs)", file.FilePath, ran, withCode.Length, runs);
		}

		public event EventHandler<TitleChangedEventArgs> TitleChanged;

		bool IToolWindowBase.IsEnabled => IsEnabled;

		public void OnToolWindowActivating()
		{
		}

		/// <summary>
		/// The window is disabled when a session without a tracing client starts: the last one is
		/// let go.
		/// </summary>
		public void OnWindowDisablingFromArbitraryThread()
		{
			Detach();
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
