using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GalleRio.GUI;
using VisualGDB.Backend.AdvancedAnalysis;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch
{
	/// <summary>
	/// The Real-time watch window: the watches of the running embedded session that its real-time
	/// backend samples (one row per watch: its expression and the data source it shows). AddIn hands
	/// it the session's backend when a session starts (null when it ends); the IDE's "add real-time
	/// watch" command adds watches to it. The watch list is kept in the backend's preferences, so a
	/// new session of the project shows the same watches again.
	/// </summary>
	public class RealTimeWatchToolControl : UserControl, IKeyboardPreviewControl
	{
		readonly TextBlock _Status = new TextBlock { Margin = new Thickness(4), TextWrapping = TextWrapping.Wrap };
		readonly ListBox _Watches = new ListBox();
		readonly List<WatchRow> _Rows = new List<WatchRow>();
		IRealTimeWatchBackend _Backend;
		bool _Running;

		class WatchRow
		{
			public RealtimeWatchRequest Request;
			public IRealtimeDataProvider Provider;

			public override string ToString()
			{
				var source = Provider.SupportedSources?.ElementAtOrDefault(Provider.SelectedSourceIndex);
				string text = Provider.OriginalExpression ?? Request.Text;
				if (source != null)
					text += " (" + source.Name + ")";
				if (Provider.SelectedDataSource is IFixedMessageDataSource message)
					text += ": " + message.Message;
				return text;
			}
		}

		public RealTimeWatchToolControl()
		{
			DockPanel.SetDock(_Status, Dock.Top);
			var panel = new DockPanel();
			panel.Children.Add(_Status);
			panel.Children.Add(_Watches);
			Content = panel;
			ShowState();
		}

		/// <summary>
		/// Attaches the window to the real-time backend of the session that started, or detaches it
		/// (null: the session ended or the report viewer closes).
		/// </summary>
		internal void OnSessionStarted(IRealTimeWatchBackend backend)
		{
			if (_Backend != null)
			{
				_Backend.SessionStopped -= OnSessionStopped;
				_Backend.SessionResumed -= OnSessionResumed;
				_Backend.SessionEnded -= OnSessionEnded;
				_Backend.InitCompleted -= OnInitCompleted;
				_Backend.ReadyToSavePreferences -= OnReadyToSavePreferences;
				_Backend.CriticalErrorDetected -= OnCriticalError;
				ClearWatches();
			}

			_Backend = backend;
			_Running = false;
			if (backend != null)
			{
				backend.SessionStopped += OnSessionStopped;
				backend.SessionResumed += OnSessionResumed;
				backend.SessionEnded += OnSessionEnded;
				backend.InitCompleted += OnInitCompleted;
				backend.ReadyToSavePreferences += OnReadyToSavePreferences;
				backend.CriticalErrorDetected += OnCriticalError;
			}
			ShowState();
		}

		/// <summary>
		/// Adds a watch that the user asked for (by name, thread, raw symbol or code entity). Without a
		/// session that samples real-time data there is nothing to add it to.
		/// </summary>
		public void AddExplicitWatch(RealtimeWatchRequest request)
		{
			if (_Backend == null || !_Backend.RealTimeWatchEnabled)
				throw new InvalidOperationException("Real-time watch is not available: no debug session with real-time watch support is running.");
			AddWatch(request, null);
		}

		/// <summary>
		/// Shows a saved real-time watch report (RealTimeWatchEditor, the .rtw viewer): each watch
		/// with what it recorded. The rows keep only text, so the report can be closed at once.
		/// </summary>
		internal void DisplayFixedReport(RealTimeWatchReport report)
		{
			OnSessionStarted(null);
			foreach (var stream in report.SavedStreams)
				_Watches.Items.Add(Describe(stream));
			_Status.Text = "Saved report: " + report.SavedStreams.Length + " watch(es)";
		}

		static string Describe(RealTimeWatchReport.SavedStream stream)
		{
			string text = stream.Name + " (" + stream.Kind + "): ";
			switch (stream.Kind)
			{
				case RealTimeWatchReport.WatchSourceKind.Scalar:
					var samples = stream.ScalarRecords;
					text += samples.Length + " samples";
					if (samples.Length > 0)
						text += string.Format(", last {0}{1}, range {2} to {3}", samples[samples.Length - 1].Value, samples[samples.Length - 1].OptionalValueMessage == null ? "" : " (" + samples[samples.Length - 1].OptionalValueMessage + ")", stream.MinimumValue, stream.MaximumValue);
					break;
				case RealTimeWatchReport.WatchSourceKind.Event:
					text += stream.EventRecords.Length + " events";
					if (stream.EventRecords.Length > 0)
						text += ", last: " + stream.EventRecords[stream.EventRecords.Length - 1].Message;
					break;
				case RealTimeWatchReport.WatchSourceKind.Occupancy:
					text += stream.OccupancyRecords.Length + " intervals";
					break;
			}
			return text;
		}

		void AddWatch(RealtimeWatchRequest request, string dataSourceName)
		{
			var provider = _Backend.ParseExpression(request, _Running);
			if (provider == null)
				return;
			if (dataSourceName != null && provider.SupportedSources != null)
			{
				int index = Array.FindIndex(provider.SupportedSources, s => s?.Name == dataSourceName);
				if (index >= 0)
					provider.SelectedSourceIndex = index;
			}
			var row = new WatchRow { Request = request, Provider = provider };
			provider.PropertyChanged += (s, e) => Dispatcher.BeginInvoke(new Action(ShowWatches));
			_Rows.Add(row);
			ShowWatches();
		}

		void ClearWatches()
		{
			foreach (var row in _Rows)
				row.Provider.Dispose();
			_Rows.Clear();
			ShowWatches();
		}

		void OnInitCompleted(object sender, EventArgs e)
		{
			Dispatcher.BeginInvoke(new Action(() =>
			{
				// The watches of the previous session of the project come back once the backend knows
				// the program's symbols.
				var saved = _Backend?.Preferences?.Watches;
				if (saved == null || _Rows.Count > 0)
					return;
				foreach (var watch in saved)
					if (watch.Request != null)
						AddWatch(watch.Request, watch.DataSourceName);
			}));
		}

		void OnReadyToSavePreferences(object sender, EventArgs e)
		{
			var backend = _Backend;
			if (backend == null)
				return;
			backend.Preferences = new RealTimeWatchPreferences
			{
				Watches = _Rows.Select(r => new SavedRealTimeWatch
				{
					Request = r.Request,
					DataSourceName = r.Provider.SupportedSources?.ElementAtOrDefault(r.Provider.SelectedSourceIndex)?.Name,
				}).ToArray()
			};
		}

		void OnSessionStopped(object sender, EventArgs e)
		{
			_Running = false;
			Dispatcher.BeginInvoke(new Action(ShowState));
		}

		void OnSessionResumed(object sender, EventArgs e)
		{
			_Running = true;
			Dispatcher.BeginInvoke(new Action(ShowState));
		}

		void OnSessionEnded(object sender, EventArgs e)
		{
			Dispatcher.BeginInvoke(new Action(() => OnSessionStarted(null)));
		}

		void OnCriticalError(object sender, string error)
		{
			Dispatcher.BeginInvoke(new Action(() => _Status.Text = error));
		}

		void ShowState()
		{
			if (_Backend == null)
				_Status.Text = "No debug session is running.";
			else if (!_Backend.RealTimeWatchEnabled)
				_Status.Text = "Real-time watch is not supported by the current debug session.";
			else
				_Status.Text = _Running ? "The target is running." : "The target is stopped.";
		}

		void ShowWatches()
		{
			_Watches.Items.Clear();
			foreach (var row in _Rows)
				_Watches.Items.Add(row.ToString());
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
