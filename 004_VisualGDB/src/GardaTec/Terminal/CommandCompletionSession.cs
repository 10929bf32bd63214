/*
 * Runs one completion session for a single-line command editor. Start parses the line, picks the
 * token at the caret, and creates a CommandLineSuggestionCommitter that remembers the line as it
 * was. The lookup runs through the dispatcher's RunAsync, and the results come back through
 * InvokeAsync to build the popup model. That model is disposed at once if the line was edited out
 * of range or a single match is auto-committed; otherwise the editor shows it. Its Disposed event
 * clears IsActive and reports the close reason. Before replacing anything, the committer rereads
 * the document to confirm only the chosen token changed.
 */
using MeldeTia.Tasks;
using ZalmeZa.Commands;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using System;
using System.Linq;

namespace GardaTec.Terminal
{
	public class CommandCompletionSession : IDisposable
	{
		private readonly CommandLineEditor _Editor;
		private readonly ISmartTerminalLookup _Lookup;
		private readonly EditorContext3 _Document;
		private readonly UiDispatcher _Invoker;
		private readonly DocumentPath _CurrentDirectory;
		private readonly NamedEnvironment _SelectedEnvironmentSet;
		private readonly bool _SuppressAutoCommit;
		private readonly bool _HideWindowsExecutableExtensions;
		/// <summary>
		/// Set once per session; calling Start a second time throws.
		/// </summary>
		IRunningTask _SearchTask;
		public bool IsActive { get; private set; }
		CommandCompletionPopup.ModelImpl _Popup;

		public CommandCompletionSession(CommandLineEditor editor, ISmartTerminalLookup lookup, EditorContext3 commandLineDocument, UiDispatcher invoker,
			DocumentPath currentDirectory, NamedEnvironment selectedEnvironmentSet, bool suppressAutoCommit, bool hideWindowsExecutableExtensions)
		{
			_Editor = editor;
			_Lookup = lookup;
			_Document = commandLineDocument;
			_Invoker = invoker;
			_CurrentDirectory = currentDirectory;
			_SelectedEnvironmentSet = selectedEnvironmentSet;
			_SuppressAutoCommit = suppressAutoCommit;
			_HideWindowsExecutableExtensions = hideWindowsExecutableExtensions;
		}

		public void Dispose()
		{
			// Cancels only the lookup. A popup that is already shown is not dismissed here.
			_SearchTask?.Cancel();
		}

		public event Action<TerminalPopupCloseReason> PopupClosedWithReason;

		public void Start()
		{
			if(_SearchTask != null)
				throw new Exception("The search task is already running");
			var line = _Document.Text.GetAllContent(false).FirstOrDefault();
			var pos = _Document.LogicalSelection.CaretPosition;
			if(line == null || pos.Line != 0)
				return;

			var chunks = KeyValueSplitter.ParseCommandLine(line, _Lookup.SupportsEscapedSlashes);
			// Used when the caret lies past the end of every token. For "ls " with the caret at 3,
			// "ls" ends at 2, so an empty chunk at 3 is used. With the caret at 2, "ls" is picked.
			var chunk = new KeyValueSplitter.CommandChunk(pos.CharOffset, pos.CharOffset, "");
			foreach (var ch in chunks)
				if(pos.CharOffset <= ch.end)
				{
					chunk = ch;
					break;
				}

			var comparison = _Lookup.IsCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
			var committer = new CommandLineSuggestionCommitter(line, pos, chunk, _Document, _Lookup.SupportsEscapedSlashes);

			// Copied to locals so the lookup task does not touch the fields.
			var dir = _CurrentDirectory.FullPath;
			var env = _SelectedEnvironmentSet;
			IsActive = true;
			_SearchTask = _Invoker.RunAsync(ctx =>
			{
				try
				{
					var flags = TerminalLookupFlags.None;
					var triggers = TerminalCommitTriggers.None;
					// The first token with no directory part is treated as a command name, so
					// executables are searched on PATH.
					if (chunk.index == 0 && committer.SubdirPrefix == null)
					{
						flags |= TerminalLookupFlags.SearchInPATH | TerminalLookupFlags.ExecutableOnly;
						if (_HideWindowsExecutableExtensions)
							flags |= TerminalLookupFlags.StripExecutableExtensionsOnWindows;
					}

					if (committer.SubdirPrefix != null)
					{
						// For example, "/home/u" plus "src/" gives "/home/u/src/", trimmed to
						// "/home/u/src". The trailing separator is kept when trimming would leave
						// "" (from "/") or a drive such as "C:".
						dir = System.IO.Path.Combine(dir, committer.UnescapeToken(committer.SubdirPrefix));
						var trimmed = dir.TrimEnd('\\', '/');
						if (trimmed != "" && !trimmed.EndsWith(":"))
							dir = trimmed;
						// A path prefix means the lookup runs in that directory instead of on
						// PATH.
						flags &= ~TerminalLookupFlags.SearchInPATH;
					}

					// After cd, only directories are offered, and typing a slash commits the
					// selection.
					if (chunks.FirstOrDefault().parsedToken == "cd")
					{
						flags |= TerminalLookupFlags.DirectoriesOnly;
						triggers |= TerminalCommitTriggers.Slash;
					}

					var result = _Lookup.RunLookup(new TerminalLookupRequest(new DocumentPath(dir, _CurrentDirectory.TargetID, null), env, ctx, flags));
					// The popup model creates a WPF control, so it is built through InvokeAsync
					// rather than on the lookup task.
					_Invoker.InvokeAsync(() =>
					{
						var popup = new CommandCompletionPopup.ModelImpl(result, committer, comparison, triggers);
						// Attached before any early Dispose, so IsActive is cleared on every path.
						popup.Disposed += (s,e) =>
						{
							IsActive = false;
							// The auto-commit path commits through the committer, not the popup,
							// so its reason stays Undefined and nothing is reported. The
							// ShouldClose path reports OutOfBoundEdit.
							if (popup.CloseReason != TerminalPopupCloseReason.Undefined)
								PopupClosedWithReason?.Invoke(popup.CloseReason);
						};

						if (popup.ShouldClose)
						{
							popup.Dispose();
							return;
						}

						// Exactly one match is committed directly without showing the popup,
						// unless auto-commit is suppressed.
						if (popup.FilteredResults?.Length == 1 && !_SuppressAutoCommit)
						{
							committer.CommitSuggestion(popup.FilteredResults[0].Text);
							popup.Dispose();
							return;
						}

						_Popup = popup;
						_Editor.ShowCompletionPopup(new CompletionPopupRequest(popup, pos));
					}, DispatchPriority.Normal);
				}
				catch
				{
					// A failed lookup only clears IsActive and no popup appears. Exceptions thrown
					// inside the InvokeAsync callback are not caught here.
					IsActive = false;
				}

			}, null);
		}

		public void DismissPopup() => _Popup?.DismissProgrammatically();
	}

	class CommandLineSuggestionCommitter
	{
		private readonly string _text;
		private readonly SourceCoordinates _pos;
		private readonly KeyValueSplitter.CommandChunk _chunk;
		private readonly EditorContext3 _Document;
		public readonly bool SupportsEscapedSlashes;
		int _LastSeparator;
		public readonly string SubdirPrefix;

		public CommandLineSuggestionCommitter(string text, SourceCoordinates pos, KeyValueSplitter.CommandChunk chunk, EditorContext3 document, bool supportsEscapedSlashes)
		{
			_text = text;
			_pos = pos;
			_chunk = chunk;
			_Document = document;
			SupportsEscapedSlashes = supportsEscapedSlashes;
			// When backslashes are escapes, only '/' separates directories. For "src/ma" the last
			// separator is at 3, so SubdirPrefix is "src/".
			if (supportsEscapedSlashes)
				_LastSeparator = _chunk.parsedToken.LastIndexOf('/');
			else
				_LastSeparator = _chunk.parsedToken.LastIndexOfAny(new[] { '/', '\\' });
			if (_LastSeparator >= 0)
				SubdirPrefix = _chunk.parsedToken.Substring(0, _LastSeparator + 1);
		}

		public void CommitSuggestion(string newText)
		{
			//If the user has modified the line since we triggered completion, do not apply
			var chunk = GetEffectiveChunk(out var _);
			if (chunk == null)
				return;

			if (SubdirPrefix != null)
				newText = UnescapeToken(SubdirPrefix) + newText;

			// A quoted token is quoted again. A text with spaces is either quoted or has its
			// spaces escaped: "my file.c" becomes "\"my file.c\"" or "my\ file.c".
			if (chunk.Value.parsedToken.StartsWith("\""))
				newText = '"' + newText + '"';
			else if (newText.IndexOf(' ') != -1)
			{
				if (!SupportsEscapedSlashes)
					newText = '"' + newText + '"';
				else
					newText = newText.Replace(" ", @"\ ");
			}
			_Document.Text.SetContent(null, new[] { new DocumentRun(ZalmeZa.Editor.Coordinates.SourceRange.MakeSingleLine(0, chunk.Value.index, chunk.Value.end), newText, ContentFormat.DefaultEditFlags) });
		}

		/// <summary>
		/// Returns the token that starts where the original one did, but only if the text before it
		/// and after it is unchanged and the caret is still inside it. Otherwise it returns null.
		/// </summary>
		public KeyValueSplitter.CommandChunk? GetEffectiveChunk(out int caretOffset)
		{
			caretOffset = 0;
			var line = _Document.Text.GetAllContent(false).FirstOrDefault();
			var caretPos = _Document.LogicalSelection.CaretPosition;
			var chunks = KeyValueSplitter.ParseCommandLine(line, SupportsEscapedSlashes);
			int pos = line.Length;
			foreach (var ch in chunks)
			{
				// Parsing has passed the original start without a token there, so the token was
				// merged away or removed.
				if (ch.index > _chunk.index)
					return null;

				if(ch.index == _chunk.index)
				{
					pos = ch.index;
					if (line.Substring(ch.end) != _text.Substring(_chunk.end))
						return null;
					else if (line.Substring(0, pos) != _text.Substring(0, _chunk.index))
						return null;
					caretOffset = caretPos.CharOffset - ch.index;
					if (caretOffset > ch.parsedToken.Length || caretOffset < 0)
						return null;
					return ch;
				}
			}

			// Handles an original empty chunk. For "ls " with the caret at 3, the line still
			// equals "ls " up to index 3 and the caret is at the end, so a fresh empty chunk at 3
			// is returned.
			if (line.Substring(0, pos) != _text.Substring(0, _chunk.index))
				return null;

			if (caretPos.CharOffset == line.Length)
				return new KeyValueSplitter.CommandChunk(line.Length, line.Length, "");

			return null;
		}

		public string UnescapeToken(string text)
		{
			// Removes every quote. With escapes on, "\\" becomes "\" and "\ " becomes a space, so
			// "my\ dir/" becomes "my dir/".
			text = text.Replace("\"", "");
			if (SupportsEscapedSlashes)
				text = text.Replace(@"\\", @"\").Replace(@"\ ", @" ");
			return text;
		}
	}
}
