using System;
using System.Linq;
using System.Windows.Controls;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Services;
using GalleRio.GUI;
using GardaTec.Build;
using VisualGDB.Backend.AdvancedBuildLogs;
using VisualGDB.Backend.AdvancedBuildLogs.Repair;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	/// <summary>
	/// The build-log tool window: the logs of the last build session and configure step
	/// (BuildLogManager's summary), one shown at a time in the build-log presenter. Clicking a line
	/// with a location or a message opens its file in the IDE.
	/// </summary>
	public partial class AdvancedBuildLogToolControl : UserControl, IKeyboardPreviewControl
	{
		public AdvancedBuildLogToolControl()
		{
			Controller = new ControllerImpl();
			InitializeComponent();
		}

		public ControllerImpl Controller { get; }

		public class ControllerImpl : ObservableBase
		{
			IAdvancedBuildLog[] _Logs = new IAdvancedBuildLog[0];
			IAdvancedBuildLog _SelectedLog;

			public IAdvancedBuildLog[] Logs => _Logs;

			public IAdvancedBuildLog SelectedLog
			{
				get => _SelectedLog;
				set
				{
					_SelectedLog = value;
					OnPropertyChanged(nameof(SelectedLog));
					OnPropertyChanged(nameof(StatusText));
				}
			}

			/// <summary>
			/// What the repair analysis found out during the session's builds.
			/// </summary>
			public AdvancedBuildRepairController.Cache RepairCache { get; private set; }

			public string StatusText
			{
				get
				{
					var summary = _SelectedLog?.Summary;
					if (summary == null)
						return null;
					string state = summary.Status == EffectiveBuildStepStatus.Unknown ? "in progress" : summary.Status.ToString().ToLower();
					return string.Format("{0} {1}: {2} error(s), {3} warning(s)", summary.Category, state, summary.Errors, summary.Warnings);
				}
			}

			/// <summary>
			/// Shows the logs of the summary; the log that changed is selected, else the one shown
			/// stays while it is listed, else the last one is.
			/// </summary>
			public void SetLogs(BuildLogManager.SummaryChangedEventArgs e)
			{
				_Logs = e.CategoryResults ?? new IAdvancedBuildLog[0];
				RepairCache = e.RepairCache;
				OnPropertyChanged(nameof(Logs));
				if (e.Changed != null && _Logs.Contains(e.Changed))
					SelectedLog = e.Changed;
				else if (_SelectedLog == null || !_Logs.Contains(_SelectedLog))
					SelectedLog = _Logs.LastOrDefault();
				else
					OnPropertyChanged(nameof(StatusText));
			}

			public void Clear()
			{
				_Logs = new IAdvancedBuildLog[0];
				OnPropertyChanged(nameof(Logs));
				SelectedLog = null;
			}

			/// <summary>
			/// "Run Command Line" of a log line: the package runs it in its project's context.
			/// </summary>
			public event EventHandler<LogLineEventArgs.HandleCommandLine> RunCommandLineRequested;

			internal void HandleRequest(LogLineEventArgs request, PortableGUIService service)
			{
				switch (request)
				{
					case LogLineEventArgs.GoToLocation location:
						OpenLocation(location.Location);
						break;
					case LogLineEventArgs.GoToMessage message:
						OpenLocation(message.Message.Message.Location);
						// The message is shaded as the active one in the log.
						if (_SelectedLog is BuildLogDocument document)
							document.DocumentSpecificHighlight = message.Message;
						break;
					case LogLineEventArgs.HandleCommandLine commandLine when commandLine.Command == LogLineEventArgs.CommandLineCommand.Dump:
						service?.MessageBoxes.Show(commandLine.Action.ToString(), CommonMessageBoxImageType.Info);
						break;
					case LogLineEventArgs.HandleCommandLine commandLine:
						RunCommandLineRequested?.Invoke(this, commandLine);
						break;
				}
			}

			static void OpenLocation(LogSource location)
			{
				if (!location.IsValid)
					return;
				AppHost.ActionRunner.ActiveSession?.Open(location.Document.FullPath, Math.Max(location.Line, -1), Math.Max(location.Column, -1), CsvOpenMode.OpenInEditor);
			}
		}

		void Presenter_ProcessUserRequest(object sender, LogLineEventArgs e)
		{
			try
			{
				Controller.HandleRequest(e, PortableGUIService.LocateOnce(this, false));
			}
			catch (Exception ex)
			{
				PortableGUIService.ReportException(this, ex);
			}
		}

		public event EventHandler<TitleChangedEventArgs> TitleChanged;

		public void OnToolWindowActivating()
		{
		}

		/// <summary>
		/// The window is disabled when no build has a log: the logs are let go on the GUI thread.
		/// </summary>
		public void OnWindowDisablingFromArbitraryThread()
		{
			Dispatcher.BeginInvoke(new Action(Controller.Clear));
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
