using System;
using System.Threading;
using Dravidor.GUI.Portable.Legacy;
using VisualGDB;
using VisualGDB.Backend.TeamSettings;

public static partial class AppHost
{
	/// <summary>
	/// The action runner of the command-line program: progress and log lines go to a line sink
	/// (the console), nobody is asked questions, and the settings are the user's stored ones
	/// unless others are given.
	/// </summary>
	public partial class ConsoleActionRunner : ProjectWizardComponent
	{
		readonly ILineSink _Output;
		readonly VisualGDBSettings _Settings;

		public ConsoleActionRunner(ILineSink output, VisualGDBSettings settings)
		{
			_Output = output;
			_Settings = settings;
		}

		public bool IsInteractive => false;

		/// <summary>
		/// Packages are downloaded through AppHost.Downloader in this host as well.
		/// </summary>
		public bool CanDownloadToolchains => true;

		/// <summary>
		/// Each action runs at once; nothing is queued.
		/// </summary>
		public bool HasPendingActions => false;

		public int IdeVersion => 0;

		public VisualGDBSettings Settings => _Settings ?? StoredSettings.Value;

		static readonly Lazy<VisualGDBSettings> StoredSettings = new Lazy<VisualGDBSettings>(() => new VisualGDBSettings(true));

		/// <summary>
		/// The console runner keeps no team settings engine; a scope that synchronises team
		/// settings provides one.
		/// </summary>
		public virtual TeamSettingsEngine TeamSettings => null;

		/// <summary>
		/// The console has no user-interface thread: dispatched code runs at once.
		/// </summary>
		public UiDispatcher UiDispatcher { get; } = new SynchronousDispatcher(null);

		/// <summary>
		/// The command-line program has no IDE solution open.
		/// </summary>
		public SettingsFileFilter ActiveSession => null;

		public ILiveWatchHost LiveWatch => null;

		public IProjectReportViewer ReportViewer => null;

		public IGdbCommandExtensions Instance => null;

		public EmbeddedDebugExtensions Current { get; } = new EmbeddedDebugExtensions();

		public _ResultType RunItemized<_ResultType>(ItemizedAction<_ResultType> action, string friendlyActionName, ErrorHandler preparator, params string[] topCategoryNames)
		{
			Log(friendlyActionName + "...");
			var reporter = new ConsoleProgressReporter(this, topCategoryNames);
			try
			{
				return action(reporter);
			}
			catch (Exception ex)
			{
				if (preparator == null)
					throw;
				bool handled = false;
				preparator(ex, ref handled);
				if (!handled)
					throw;
				return default(_ResultType);
			}
		}

		public void Log(string msg)
		{
			_Output?.WriteMessage(msg);
		}

		public void LogError(Exception ex, string diagnosticMessage)
		{
			Log(diagnosticMessage + ": " + ex.Message);
		}

		/// <summary>
		/// Prints each task when it starts ("[2/3] Building..."), and the operation's log lines.
		/// The console cannot abort an operation.
		/// </summary>
		class ConsoleProgressReporter : IItemizedProgressReporter
		{
			readonly ConsoleActionRunner _Runner;
			readonly string[] _Stages;
			int _Stage = -1;

			public ConsoleProgressReporter(ConsoleActionRunner runner, string[] stages)
			{
				_Runner = runner;
				_Stages = stages ?? new string[0];
				CurrentStage = 0;
			}

			public int CurrentStage
			{
				get => _Stage;
				set
				{
					if (value == _Stage)
						return;
					_Stage = value;
					if (_Stage >= 0 && _Stage < _Stages.Length)
						_Runner.Log(string.Format("[{0}/{1}] {2}", _Stage + 1, _Stages.Length, _Stages[_Stage]));
				}
			}

			public void ReportTaskProgress(string text = null)
			{
				if (!string.IsNullOrEmpty(text))
					_Runner.Log(text);
			}

			public void ReportTaskProgress(long done, long total, string text = null)
			{
				ReportTaskProgress(text);
			}

			public void ReportTaskCompletion(bool success)
			{
				if (!success && _Stage >= 0 && _Stage < _Stages.Length)
					_Runner.Log(_Stages[_Stage] + " failed");
				CurrentStage = _Stage + 1;
			}

			public void SkipCurrentTask()
			{
				CurrentStage = _Stage + 1;
			}

			public void FlagTaskAsSkipped(int index)
			{
			}

			public void AppendLogLine(string line)
			{
				_Runner.Log(line);
			}

			public bool IsAborted => false;

			public event ThreadStart Aborted
			{
				add { }
				remove { }
			}

			public bool ThrowIfCanceled { get; set; }
		}
	}
}
