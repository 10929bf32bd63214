using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB.Builder;
using ZalmeZa.Building;
using ZalmeZa.Commands;
using ZalmeZa.Parsing.BuildLog;

/// <summary>
/// Reads build output one line at a time and recognizes the errors, warnings and notes of the
/// compilers, linkers and build tools in it (the parsers of RegularExpressions.xml). Each line goes
/// to the sink, in the form the IDE's output window links to its source where the line shows a
/// message; the lines, the scopes and the finished messages go to the build events.
/// </summary>
public class BuildLogParser : ActionRunnerBase, IDisposable
{
	readonly IFormattedBuildLogLineSink _Sink;
	readonly IBuildEvents _Events;
	readonly IPathResolver _Resolver;
	readonly List<IPathTranslator> _Translators;
	readonly List<IScopeRecognizer> _ScopeRecognizers;
	readonly List<IRecordReader> _RecordReaders = new List<IRecordReader>();

	IBuildLogSource _Scope;
	ILifetimeHandle _ScopeHandle;

	IConfigReader _Session;
	IPendingMessage _PendingMessage;
	bool _SessionHasMessage;
	ParseState _ParseState;

	/// <summary>
	/// Without a resolver, relative paths are resolved against the project's folder (or the
	/// current folder when the context names no project).
	/// </summary>
	public BuildLogParser(IFormattedBuildLogLineSink sink, BuildLogContext context, IPathResolver resolver, IBuildEvents events)
	{
		_Sink = sink;
		_Events = events;
		_Resolver = resolver ?? new DirectoryPathResolver(context.Directory ?? Environment.CurrentDirectory);

		var regexes = VisualGDB.Backend.RegularExpressionCollection.Instance.BuildMessages;
		// OrderByDescending keeps the listed order among parsers of the same priority: lines that
		// start with the linker's name go to the linker parser before GCC's patterns see them
		// (ld prints "in function" lines of the same shape), and GCC messages are tried before the
		// formats of the other compilers.
		_Translators = new IPathTranslator[]
		{
			new LinkerParserFactory(regexes), new GccMessageParser(regexes), new CMakeParserFactory(regexes), new MbedMessageRecognizer(regexes),
			new KeilMessageParser(regexes), new IarMessageParser(regexes), new ToolMessageParser(regexes), new LintMessageParser(regexes),
		}.OrderByDescending(t => t.Priority).ToList();
		_ScopeRecognizers = new IScopeRecognizer[] { new ScopeMarkerParser(regexes), new FileScopeRecognizer(regexes) }.OrderByDescending(r => r.Priority).ToList();
	}

	public void ParseAndFormatBuildLogLine(string line, OutputLineType type, CommandLineAction action)
	{
		line = line ?? "";
		// The project's own readers may rewrite the line; a line that only reported progress is
		// left out of the log.
		var progress = default(ProgressInfo);
		foreach (var reader in _RecordReaders)
			reader.Read(ref line, ref progress);
		if (progress.Handled)
			return;
		UpdateScope(line);

		if (_Session != null)
		{
			if (TryReadLine(_Session, line, action))
				return;
			// The line does not belong to the open message, which ends before it; the line may
			// start the next one.
			FinishSession(true);
		}

		foreach (var translator in _Translators)
		{
			var reader = translator.Translate(line, _Scope);
			if (reader != null && TryReadLine(reader, line, action))
				return;
		}

		var brush = type == OutputLineType.Error ? BrushKind2.Error : type == OutputLineType.Warning ? BrushKind2.Warning : BrushKind2.None;
		Output(new LogLineData(line, brush, default(LogSource)), default(BuildMessageState), null, action);
	}

	bool TryReadLine(IConfigReader reader, string line, CommandLineAction action)
	{
		var state = default(BuildMessageState);
		var result = reader.ReadSettings(line, ref _ParseState, _Resolver, ref state, out var data, out int linesToSkip);
		if ((result & ParseResult2.AcceptedButPossibleContinuation) == 0)
			return false;

		if (reader != _Session)
		{
			_Session = reader;
			_SessionHasMessage = false;
			_PendingMessage = _Events?.CreatePendingMessage(_ScopeHandle);
		}
		if ((result & (ParseResult2.MessageStart | ParseResult2.Complete)) != 0)
			_SessionHasMessage = true;

		if (data.Text == null)
			data.Text = line;
		Output(data, state, _PendingMessage, action);

		if ((result & ParseResult2.PerformInterruptingOperationsAfter) != 0)
			FinishSession(true);
		return true;
	}

	void FinishSession(bool interrupted)
	{
		if (_Session == null)
			return;
		var message = _Session.CreateHandle(interrupted);
		if (_SessionHasMessage)
			_PendingMessage?.Complete(message, 0);
		else
			_PendingMessage?.Cancel();
		_Session = null;
		_PendingMessage = null;
		_SessionHasMessage = false;
	}

	void UpdateScope(string line)
	{
		if (_Scope != null)
		{
			if (_Scope.ProcessLine(line, out _) == ScopeParseResult.Continue)
				return;
			// A message read inside the scope ends with it.
			FinishSession(true);
			_ScopeHandle?.Dispose();
			_ScopeHandle = null;
			_Scope = null;
		}

		// The line that ends one scope may open the next one (a new file of the same tool).
		foreach (var recognizer in _ScopeRecognizers)
		{
			var prefix = default(NamedText);
			var scope = recognizer.CreateScopeState(line, ref prefix);
			if (scope == null)
				continue;
			if (scope.ProcessLine(line, out _) == ScopeParseResult.Continue)
			{
				_Scope = scope;
				_ScopeHandle = _Events?.CreateBuildScope(scope.Scope);
			}
			break;
		}
	}

	void Output(LogLineData data, BuildMessageState state, IPendingMessage pending, CommandLineAction action)
	{
		// A line that shows a message (or a note) goes to the sink in the IDE's form, with the
		// message it shows; other lines go as they are.
		string formattedLine = data.Text;
		var message = default(BuildMessage);
		if (state.Text != null)
		{
			message = new BuildMessage { Type = state.MessageType, Location = state.Context, Message = state.Text };
			formattedLine = message.ToString();
		}

		_Sink?.OutputBuildMessage(data.Text, formattedLine, message);
		_Events?.StoreLogLine(new LogLine(data, pending, _ScopeHandle, action, state, default(BuildMessage)));
	}

	public void ProcessLine(string line, OutputLineType type, CommandLineAction action)
	{
		ParseAndFormatBuildLogLine(line, type, action);
	}

	/// <summary>
	/// A line that a command of the step printed; it goes into the log with the command.
	/// </summary>
	public void ProcessActionLine(string line, CommandLineAction action)
	{
		ParseAndFormatBuildLogLine(line, OutputLineType.Raw, action);
	}

	/// <summary>
	/// A line of an action that the step began with BeginAction: it goes into the log inside that
	/// action's scope.
	/// </summary>
	public void ProcessScopedLine(string line, OutputLineType type, ILifetimeHandle scope, CommandLineAction action)
	{
		var outer = _ScopeHandle;
		_ScopeHandle = scope;
		try
		{
			ParseAndFormatBuildLogLine(line, type, action);
		}
		finally
		{
			if (_ScopeHandle == scope)
				_ScopeHandle = outer;
		}
	}

	/// <summary>
	/// Starts an action of the step: its title (when given) is the first line of its scope.
	/// </summary>
	public void BeginAction(string title, CommandLineAction action, ILifetimeHandle scope)
	{
		FinishSession(true);
		if (title != null)
			ProcessScopedLine(title, OutputLineType.Info, scope, action);
	}

	/// <summary>
	/// Adds the parsers that the project's build subsystem adds for its build (BuildStepInfo.Parsers);
	/// they are tried with the others, by priority.
	/// </summary>
	public void AddParsers(IEnumerable<BuildMessageParserBase> parsers)
	{
		var translators = _Translators.Concat(parsers.OfType<IPathTranslator>()).OrderByDescending(t => t.Priority).ToList();
		_Translators.Clear();
		_Translators.AddRange(translators);
	}

	/// <summary>
	/// Adds a reader of the output lines of a kind of project (its progress lines), which sees each
	/// line before the message parsers.
	/// </summary>
	public void AddRecordReader(IRecordReader reader)
	{
		_RecordReaders.Add(reader);
	}

	/// <summary>
	/// What the step is doing now, as a line of the log.
	/// </summary>
	public void ReportStatus(string status)
	{
		ParseAndFormatBuildLogLine(status, OutputLineType.Info, null);
	}

	public void LogMessage(string text, OutputLineType type, CommandLineAction actionForFiltering = null)
	{
		ParseAndFormatBuildLogLine(text, type, actionForFiltering);
	}

	/// <summary>
	/// Command lines go into the log as the lines of output do, as raw lines.
	/// </summary>
	public void LogCommand(string commandLine, CommandLineAction actionForFiltering)
	{
		ParseAndFormatBuildLogLine(commandLine, OutputLineType.Raw, actionForFiltering);
	}

	/// <summary>
	/// The event that stops the build this log belongs to (the command line's /cancelevent:);
	/// null when nothing stops it.
	/// </summary>
	public System.Threading.EventWaitHandle StopEvent;

	public System.Threading.EventWaitHandle GetStopEvent() => StopEvent;

	public void SetBuildType(VirtualProjectBuildType buildType, bool succeeded)
	{
		_Events?.OnBuildCompleted(buildType, succeeded);
	}

	/// <summary>
	/// Lines already given to the sink stay there (a console cannot take them back); the message
	/// and scope still open are ended, so that the output after it starts afresh.
	/// </summary>
	public void ClearOutput() => Dispose();

	/// <summary>
	/// Ends the message that is still open, as the end of the output ends it.
	/// </summary>
	public void Dispose()
	{
		FinishSession(false);
		_ScopeHandle?.Dispose();
		_ScopeHandle = null;
		_Scope = null;
	}

	class DirectoryPathResolver : IPathResolver
	{
		readonly string _BaseDirectory;

		public DirectoryPathResolver(string baseDirectory)
		{
			_BaseDirectory = baseDirectory;
		}

		public string Locate(string path)
		{
			if (string.IsNullOrEmpty(path))
				return path;
			try
			{
				return Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(_BaseDirectory, path));
			}
			catch (Exception)
			{
				// A name that is no valid path (e.g. "<command-line>") is kept as printed.
				return path;
			}
		}
	}
}
