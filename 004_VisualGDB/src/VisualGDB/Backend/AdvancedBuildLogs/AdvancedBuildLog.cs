using System;
using System.Collections.Generic;
using System.Linq;
using ZalmeZa.Building;
using ZalmeZa.Commands;
using ZalmeZa.Parsing.BuildLog;

namespace VisualGDB.Backend.AdvancedBuildLogs
{
	/// <summary>
	/// The log of a build session or a configure step, as the build-log window shows it: the lines
	/// that the build requests append (each with the project and command line it came from, and
	/// the build message it is part of once that message is complete), the counted messages, the
	/// status above the log and how the step ended. Lines are put in on the dispatcher's thread, in
	/// the order they were appended.
	/// </summary>
	public class AdvancedBuildLog : LineSourceBase<LogEntry>, IAdvancedBuildLog, IBuildLogBackend
	{
		readonly UiDispatcher _Dispatcher;
		readonly Diagnostics2.DiagnosticLog _Log;
		readonly BuildLogCategory _Category;
		readonly object _Lock = new object();
		int _LineCount;
		EffectiveBuildStepStatus _Status;
		bool _WasCanceled;

		/// <summary>
		/// autoClose: the window may close the log by itself once its step succeeded (a configure
		/// step that runs as a part of another operation).
		/// </summary>
		internal AdvancedBuildLog(UiDispatcher dispatcher, ObservableBuildStatus status, BuildLogCategory category, Diagnostics2.DiagnosticLog log, bool autoClose)
			: base(null, null)
		{
			_Dispatcher = dispatcher;
			_Log = log;
			_Category = category;
			ObservableStatus = status;
			AutoClose = autoClose;
		}

		public ObservableBuildStatus ObservableStatus { get; }

		public bool AutoClose { get; }

		/// <summary>
		/// What the log was made for (BuildLogManager's request tag).
		/// </summary>
		public object Tag { get; set; }

		public BuildMessageCounts MessageCounts { get; } = new BuildMessageCounts();

		/// <summary>
		/// The messages of the IDE's error list that the finished build reported.
		/// </summary>
		public IBuildCompletionDetails CompletionDetails { get; private set; }

		/// <summary>
		/// Raised once, by the first line appended.
		/// </summary>
		public event EventHandler FirstLineAdded;

		public BuildLogSummary Summary
		{
			get
			{
				lock (_Lock)
					return new BuildLogSummary(_Category, _LineCount, MessageCounts.Errors, MessageCounts.Warnings, _Status, _WasCanceled);
			}
		}

		/// <summary>
		/// Ends the log's step: the status is shown above the log and summarized.
		/// </summary>
		public void Complete(EffectiveBuildStepStatus status, IBuildCompletionDetails details)
		{
			lock (_Lock)
			{
				_Status = status;
				CompletionDetails = details;
			}
			ObservableStatus.Status = status;
		}

		/// <summary>
		/// Marks the step as stopped before it ended.
		/// </summary>
		public void MarkCanceled()
		{
			lock (_Lock)
				_WasCanceled = true;
		}

		/// <summary>
		/// How the log window lists the log: what it was made for, else its category.
		/// </summary>
		public override string ToString() => Tag?.ToString() ?? _Category.ToString();

		protected override string GetText(LogEntry line) => line.Data.Text ?? "";

		protected override LogEntry ToLogLine(LogEntry line) => line;

		public ILifetimeHandle CreateBuildScope(LinkerCommand command)
		{
			return new BuildScope(command);
		}

		public IPendingMessage CreatePendingMessage(ILifetimeHandle scope, IVirtualProjectLogSink sink)
		{
			return new PendingMessage(this);
		}

		public void AppendLine(LogLineData data, IVirtualProjectLogSink sink, IPendingMessage pendingMessage, ILifetimeHandle scope, CommandLineAction origin)
		{
			bool first;
			int lineNumber;
			lock (_Lock)
			{
				lineNumber = _LineCount++;
				first = lineNumber == 0;
			}

			// A line that points at a file links to it.
			LogSource? location = data.FilePosition.IsValid ? data.FilePosition : null;
			var entry = new LogEntry(data, origin, null, location, sink, lineNumber);
			(pendingMessage as PendingMessage)?.AddLine(lineNumber);
			Dispatch(() => AddLines(new[] { entry }));

			if (first)
				FirstLineAdded?.Invoke(this, EventArgs.Empty);
		}

		void Dispatch(Action action)
		{
			_Dispatcher.InvokeAsync(() =>
			{
				try
				{
					action();
				}
				catch (Exception ex)
				{
					_Log?.Error(ex, "failed to update the build log");
				}
			});
		}

		/// <summary>
		/// The lines of the message get it once it is complete; the message is counted then.
		/// </summary>
		void AttachMessage(int[] lines, BuildMessage message)
		{
			MessageCounts.Count(message.Type);
			var attached = new AttachableBuildMessage(message);
			Dispatch(() =>
			{
				foreach (int i in lines)
				{
					if (i >= Items.Count)
						continue;
					var old = Items[i];
					Items[i] = new LogEntry(old.Data, old.CommandLine, attached, old.RelatedLocation ?? (message.Location.IsValid ? message.Location : null), old.Tag, old.LineNumber);
				}
				Host?.Invalidate();
			});
		}

		class PendingMessage : IPendingMessage
		{
			readonly AdvancedBuildLog _Log;
			readonly List<int> _Lines = new List<int>();

			public PendingMessage(AdvancedBuildLog log)
			{
				_Log = log;
			}

			public void AddLine(int line)
			{
				lock (_Lines)
					_Lines.Add(line);
			}

			public void Complete(BuildMessage message, int status)
			{
				int[] lines;
				lock (_Lines)
					lines = _Lines.ToArray();
				_Log.AttachMessage(lines, message);
			}

			/// <summary>
			/// The lines stay plain.
			/// </summary>
			public void Cancel()
			{
			}
		}

		/// <summary>
		/// The lines of one command of the build.
		/// </summary>
		class BuildScope : ILifetimeHandle
		{
			public BuildScope(LinkerCommand command)
			{
				Command = command;
			}

			public LinkerCommand Command { get; }

			public IDisposable Lifetime { get; set; }

			public void Dispose()
			{
				Lifetime?.Dispose();
			}
		}
	}
}
