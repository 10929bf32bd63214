/*
 * Connects the editor to a structured-edit engine. GlobalSymbolList decodes a binary global-symbol
 * stream into a sorted entry array. SymbolSearchSession matches a filter against project and open
 * files and against that list, which the tracker caches while the path and timestamp stay the
 * same. EditableDocument applies a change set to a view's buffer in one edit and returns an
 * ApplyEditResult that joins the change session, the code source's parse state and an
 * UndoCheckpoint. The checkpoint places itself in the OLE undo stack so the document can later be
 * undone back to it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using MeldeTia.Settings;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Dialogs;
using ZalmeZa.Documents;
using ZalmeZa.Editor;
using ZalmeZa.Editor.Interfaces;
using ZalmeZa.Parsing;

/// <summary>
/// A null file yields an empty array and the default timestamp; Timestamp lets callers see when the
/// list is stale.
/// </summary>
public class GlobalSymbolList
{
	public readonly SymbolLocation2.SymbolEntry[] Symbols;
	public readonly DocumentPath Path;
	public readonly DateTime Timestamp;

	public GlobalSymbolList(EditorContext file, DocumentPath path)
	{
		this.Path = path;
		if (file == null)
		{
			Symbols = new SymbolLocation2.SymbolEntry[0];
			return;
		}

		Timestamp = file.GetTimestamp();

		using (file.Lock(true, true))
		using (var h = file.OpenAnalysisSession(EditorContext.AnalysisScope.GlobalSymbols, true))
		{
			var globalList = new SymbolStreamReader(h.GetResult().GetGlobalSymbolList() ?? throw new Exception("Could not query the global symbol list from the current file"), 0, -1);

			// Header: the symbol count, then the offset of the dependency table; the symbol
			// records follow directly in globalList.
			int count = globalList.ReadInt();
			int dependencySymbolsOffset = globalList.ReadInt();

			// The table holds an entry count, the file array size, then index/path pairs; a second
			// reader reads it so that globalList keeps its position.
			var dependencies = new SymbolStreamReader(globalList.Data, dependencySymbolsOffset, -1);
			int dependenciesCount = dependencies.ReadInt();
			string[] DepFiles = new string[dependencies.ReadInt()];
			for (int i = 0; i < dependenciesCount; i++)
			{
				int index = dependencies.ReadInt();
				string depFile = dependencies.ReadString();
				DepFiles[index] = depFile;
			}

			var result = new List<SymbolLocation2.SymbolEntry>();
			for (int i = 0; i < count; i++)
			{
				int first1 = globalList.ReadInt();
				var type = (SymbolKind)globalList.ReadByte();

				var depIndex = DepFiles.TryGet(globalList.ReadInt());
				string decl = globalList.ReadString();

				string name;
				string scope = null;
				bool isPrimaryProperty = false;
				ZalmeZa.Parsing.SemanticOutline.DriverSpecificSymbolID stableID;

				// Both top bits must be set: 0xC0000001 takes this branch, while 0x80000000 has
				// only one of them and is parsed.
				if ((first1 & unchecked((int)0xC0000000)) == unchecked((int)0xC0000000)) //Special symbol marked by a driver
				{
					name = decl;
					stableID = new ZalmeZa.Parsing.SemanticOutline.DriverSpecificSymbolID { RawName = decl };
				}
				else
				{
					var id = Localizer.t(decl);
					stableID = new ZalmeZa.Parsing.SemanticOutline.DriverSpecificSymbolID { RawName = id.q(MemberFlags.c) };
					name = id.q(MemberFlags.h);

					if (id.Segments?.Length > 1)
						scope = "in " + id.GetScope().q(MemberFlags.Qualified);
				}

				// Skipped entries make Symbols shorter than the header count.
				if (name.StartsWith("<"))  // No local symbols
					continue;

				// This is true exactly when no scope was built, so every driver-marked symbol is
				// primary.
				isPrimaryProperty = scope == null;
				result.Add(new SymbolLocation2.SymbolEntry(new DocumentPath(depIndex, null), stableID, type.ToSymbolType(), "cpp", name, scope, isPrimaryProperty));
			}

			result.Sort((a, b) => a.Name.RawName.CompareTo(b.Name.RawName));
			Symbols = result.ToArray();
		}
	}

}

public class SymbolSearchSession : SymbolSearchBase, IDisposable
{
	private CppBuildErrorTracker tracker;
	private DocumentPath documentPath;
	private readonly string searchText;
	private EditorContext currentFile;

	HashSet<DocumentPath> allFiles = new HashSet<DocumentPath>();
	HashSet<DocumentPath> openFiles = new HashSet<DocumentPath>();
	private int maxSymbols = 100;

	public SymbolSearchSession(CppBuildErrorTracker tracker, DocumentOpenRequest request)
	{
		this.tracker = tracker;
		documentPath = request.Path;
		searchText = request.Filter;

		// Open documents are added inside the project loop, so repeats collapse in the sets, and
		// with no project wrappers no open document is added.
		if (request.HasScope(SearchScope.Files))
			foreach (var proj in this.tracker.cppService.ProjectManager.GetProjectWrappers())
			{
				proj.CollectSourceFiles(allFiles);
				foreach (var doc in this.tracker.Package.DocumentManager.OpenDocuments)
				{
					openFiles.Add(doc.Path);
					allFiles.Add(doc.Path);
				}
			}

		if (request.HasScope(SearchScope.Symbols))
		{
			var file = request.Context as EditorContext;
			if (file != null)
			{
				currentFile = file;
			}
		}
	}

	public event Action<SymbolLocation2> SymbolFound;

	public void Dispose()
	{ }

	public SymbolSearchResult FindMatch(ErrorReportingContext context)
	{
		// An empty filter gives '\0'; otherwise the filter's lowercase first character goes to the
		// matcher.
		var firstChar = string.IsNullOrEmpty(searchText) ? '\0' : char.ToLower(searchText[0]);

		CompletionSearcher.MatchType bestMatchType = CompletionSearcher.MatchType.None;
		SymbolLocation2 bestMatch = null;

		foreach (var path in allFiles)
		{
			var match = CompletionSearcher.GetMatchType(path.FileName, searchText, firstChar).GetValueOrDefault(CompletionSearcher.MatchType.None);
			if (match == CompletionSearcher.MatchType.None)
				continue;
			var fileRef = new SymbolLocation2.SymbolFileMatch(path, openFiles.Contains(path));
			SymbolFound?.Invoke(fileRef);
			// A lower MatchType value wins; because the best starts at None, ties keep the
			// earliest match.
			if (match < bestMatchType)
			{
				bestMatchType = match;
				bestMatch = fileRef;
			}
		}

		bool reachedLimit = false;

		if (currentFile != null)
		{
			// The list is rebuilt when the cached one is for another path or carries a different
			// editor timestamp.
			GlobalSymbolList file = this.tracker.Session;
			if (file == null || file.Path != documentPath || file.Timestamp != currentFile.GetTimestamp())
				this.tracker.Session = file = new GlobalSymbolList(currentFile, documentPath);

			int count = 0;
			foreach (var sym in file.Symbols)
			{
				var match = CompletionSearcher.GetMatchType(sym.SearchableName, searchText, firstChar).GetValueOrDefault(CompletionSearcher.MatchType.None);
				if (match == CompletionSearcher.MatchType.None)
					continue;
				SymbolFound?.Invoke(sym);
				if (match < bestMatchType)
				{
					bestMatchType = match;
					bestMatch = sym;
				}

				// With an empty filter, reporting stops when count reaches 101, after 101 symbols
				// have been raised; a non-empty filter has no cap.
				if (++count > maxSymbols && (string.IsNullOrEmpty(searchText)))
				{
					reachedLimit = true;
					break;
				}
			}
		}

		return new SymbolSearchResult() { ReachedLimit = reachedLimit, BestMatch = bestMatch };
	}


}

/// <summary>
/// The text view is attached lazily, the undo manager is captured along with it, and edits go
/// through a single buffer edit.
/// </summary>
class EditableDocument : OpenResult, IDisposable
{
	readonly CppBuildErrorTracker tracker;
	Microsoft.VisualStudio.Text.Editor.IWpfTextView textView;
	IOleUndoManager undoManager;
	readonly bool keepOpen;
	private readonly DocumentPath path;
	private readonly CreateOptions createOptions;
	private readonly Placement editOptions;

	public EditableDocument(CppBuildErrorTracker tracker, DocumentPath path, CreateOptions createOptions, Placement editOptions, Microsoft.VisualStudio.Text.Editor.IWpfTextView view)
	{
		this.tracker = tracker;
		this.path = path;
		this.createOptions = createOptions;
		this.editOptions = editOptions;
		// IsReadOnly reports this Custom placement flag.
		keepOpen = (editOptions & Placement.Custom) != 0;
		SetTextView(view);
	}

	/// <summary>
	/// Only the first non-null view is kept. The undo manager comes from the adapter stored in the
	/// buffer's properties and stays null when that adapter is absent.
	/// </summary>
	public void SetTextView(Microsoft.VisualStudio.Text.Editor.IWpfTextView view)
	{
		if (view == null)
			return;

		if (textView != null)
			return;

		textView = view;

		if (view.TextBuffer.Properties.TryGetProperty(typeof(IVsTextBuffer), out IVsTextBuffer mgr))
			mgr.GetUndoManager(out undoManager);
	}

	public bool IsReadOnly => keepOpen;

	public PendingEdit ApplyEdits(CoarseEditSet document, ZalmeZa.Parsing.SemanticOutline.RootedSemanticOutlineNode[] modifications)
	{
		// Without a view, the tracker is asked to open one; if that still gives none, the edit
		// fails.
		if (textView == null)
		{
			var view = tracker.OpenTextView(path);
			if (view != textView)
				SetTextView(view);
		}

		if (textView == null)
			throw new Exception(string.Format("Failed to open {0}", path));

		if (textView.TextBuffer.Properties.TryGetProperty(typeof(CodeSource), out CodeSource doc))
		{
			// Without an EditorContext, the default IndentSettings has Size 0 and the inline edits
			// are skipped.
			var overview = (doc?.Host?.Navigation as EditorContext)?.Indentation is IndentOptions indentation ? new IndentSettings(indentation.TabSize, indentation.UseTabs) : default(IndentSettings);
			if (overview.Size > 0)
				document.ApplyInlineEdits(new CompletionRequest() { Indentation = new CompletionRequest.IndentationOptions { UseTabs = overview.UseTabs, TabSize = overview.Size } });
		}

		// A single ITextEdit takes all positions against one snapshot, so every offset below
		// refers to this pre-edit snapshot and earlier replacements do not shift later ones.
		var snapshot = textView.TextBuffer.CurrentSnapshot;

		var fileText = snapshot.GetText();

		var parseResult = document.ApplyToText(fileText, path.FullPath);

		var ranges = parseResult.GetChanges();

		if (ranges.Length == 0)
			return null;

		// The session is created before the buffer changes, and BuildEdits runs on it only after
		// Apply.
		var changes = tracker.changesetAdorner.GetAdornmentTagger(textView, parseResult, createOptions);

		using (var edit = textView.TextBuffer.CreateEdit())
		{
			foreach (var r in ranges)
			{
				var bufferStart = snapshot.GetLineFromLineNumber(r.Range.InclusiveStart.Line);
				var bufferEnd = r.Range.IsSameLine ? bufferStart : snapshot.GetLineFromLineNumber(r.Range.ExclusiveEnd.Line);

				// Absolute offset = line start + character offset; a single-line range uses the
				// start line for both ends.
				var cmdStart = (int)(bufferStart.Start + r.Range.InclusiveStart.CharOffset);
				var cmdEnd = (int)(bufferEnd.Start + r.Range.ExclusiveEnd.CharOffset);

				var replacement = r.Text;
				if (r.Kind == ModificationKind.Text && replacement != null)
				{
					if (replacement.Contains('\n'))
					{
						// Text containing a newline is matched to the file's line ending near the
						// edit, and CRLF is assumed if the file has no newline. In a CRLF file
						// "a\nb" becomes "a\r\nb", and the mixed "a\r\nb\nc" becomes
						// "a\r\nb\r\nc".
						var eol = DetectLineEnding(fileText, cmdStart).GetValueOrDefault(true);
						if (eol != replacement.Contains('\r') || HasMixedLineEndings(replacement))
						{
							replacement = replacement.Replace("\r\n", "\n");
							if (eol)
								replacement = replacement.Replace("\n", "\r\n");
						}
					}
				}

				// Empty text deletes the span, an empty span takes an insert, and anything else
				// replaces.
				if (string.IsNullOrEmpty(replacement))
					edit.Delete(new Microsoft.VisualStudio.Text.Span(cmdStart, cmdEnd - cmdStart));
				else if (cmdStart == cmdEnd)
					edit.Insert(cmdStart, replacement);
				else
					edit.Replace(new Microsoft.VisualStudio.Text.Span(cmdStart, cmdEnd - cmdStart), replacement);
			}
			edit.Apply();
		}

		changes.BuildEdits();
		return new ApplyEditResult(this, parseResult, doc, changes);
	}

	/// <summary>
	/// Returns true for CRLF and false for LF, judged at the first '\n' from position onward, or
	/// else the nearest one before it; returns null if there is none. For "ab\r\ncd" at position 5,
	/// the backward scan finds '\n' at 3 after '\r', so the result is true.
	/// </summary>
	private static bool? DetectLineEnding(string text, int position)
	{
		if (position < 0)
			position = 0;

		if (position > text.Length)
			position = text.Length;

		for (int i = position; i < text.Length; i++)
		{
			if (text[i] == '\n')
			{
				if (i > 0 && text[i - 1] == '\r')
					return true;
				else
					return false;
			}
		}

		for (int i = position - 1; i >= 0; i--)
		{
			if (text[i] == '\n')
			{
				if (i > 0 && text[i - 1] == '\r')
					return true;
				else
					return false;
			}
		}

		return null;
	}

	/// <summary>
	/// Returns false when there is no '\r' or when the '\r' and '\n' counts match; "a\r\nb\n" has 1
	/// and 2, so it is mixed.
	/// </summary>
	private static bool HasMixedLineEndings(string text)
	{
		int crCount = 0, lfCount = 0;
		foreach (var c in text)
		{
			if (c == '\r')
				crCount++;
			else if (c == '\n')
				lfCount++;
		}

		if (crCount == 0)
			return false;

		if (crCount == lfCount)
			return false;

		return true;
	}

	/// <summary>
	/// Exceptions are swallowed, and an empty result comes back as null, which callers treat as an
	/// empty stack.
	/// </summary>
	private IOleUndoUnit[] GetUndoUnits()
	{
		var result = new List<IOleUndoUnit>();
		IEnumOleUndoUnits unitEnumerator = null;
		try
		{
			undoManager?.EnumUndoable(out unitEnumerator);
			if (unitEnumerator != null)
			{
				var unit = new IOleUndoUnit[1];
				while (true)
				{
					if (Microsoft.VisualStudio.ErrorHandler.Failed(unitEnumerator.Next(1, unit, out var fetched)) || fetched < 1)
						break;
					result.Add(unit[0]);
				}
			}
		}
		catch
		{

		}

		if (result.Count == 0)
			return null;
		return result.ToArray();
	}


	public StructurallyEditableDocumentCheckpoint CreateCheckpoint(CheckpointOptions state)
	{
		// Uses the buffer text when a view is attached, otherwise the file on disk.
		var text = textView?.TextBuffer?.CurrentSnapshot.GetText() ?? File.ReadAllText(path.FullPath);
		return new StructurallyEditableDocumentCheckpoint(new UndoCheckpoint(this), text, null);
	}

	public void Dispose()
	{
		tracker.ForgetDocument(path);
	}

	public void Close2()
	{
		if (textView != null)
			textView.Close();
	}

	/// <summary>
	/// OpenResult's member: the AI session calls it after putting the document back to a saved
	/// undo state; the code source then parses the reverted text again.
	/// </summary>
	public void ClearFileLevelCheckpoints()
	{
		if (textView != null && textView.TextBuffer.Properties.TryGetProperty(typeof(CodeSource), out CodeSource source) && source != null)
			source.Host?.Reparse(ReparseKind.Force);
	}

	/// <summary>
	/// Ends when the changeset session raises an action and reverts the document on a secondary
	/// action; until then it serves as the code source's parse state.
	/// </summary>
	private class ApplyEditResult : PendingEdit, CodeSource.IParseState
	{
		private readonly EditableDocument owner;
		private readonly CodeSource codeSource;
		private readonly ChangesetTagger.ChangesetSession session;
		private UndoCheckpoint checkpoint;
		private bool finished;
		private readonly ChangeSet parseResult;

		public ApplyEditResult(EditableDocument owner, ChangeSet parseResult, CodeSource codeSource, ChangesetTagger.ChangesetSession session)
		{
			this.owner = owner;
			this.parseResult = parseResult;
			this.codeSource = codeSource;
			this.session = session;
			this.session.ActionRaised += HandleDisposed;
			// The checkpoint is built after ApplyEdits has applied the buffer edit, so it records
			// the undo stack as it stands after that edit.
			checkpoint = new UndoCheckpoint(this.owner);
			checkpoint.Redone += OnRedone;
			if (this.codeSource != null)
				this.codeSource.StateProvider = this;
			this.session.SecondaryActionRaised += OnRevertRequested;
		}

		private void OnRedone(object sender, EventArgs e)
		{
			if (finished)
				return;

			// Before the session finishes, a null answer, a refusal or missing options all cancel
			// by throwing.
			var confirmed = owner?.createOptions?.ConfirmRevert(new UserPrompt(owner.tracker));
			if (!confirmed.GetValueOrDefault())
				throw new OperationCanceledException();
		}

		public ChangeSet Outline => parseResult;

		public bool HasSession { get; private set; } = true;

		public void SetUndoEnabled(bool enabled)
		{
			session.RevertSelectedEdits(enabled);
		}

		public CodeSource.IValueProvider GetState2(int index)
		{
			return session.CreatePopup(index);
		}

		public event EditFinishedHandler Finished;

		public void Reparse()
		{
			HasSession = false;
			codeSource?.BeginParse();
		}

		public void HandleDisposed(SessionEndReason reason)
		{
			// The provider is released only if no other result has replaced it. finished is set
			// before Finished fires, so later Do calls no longer prompt.
			if (codeSource?.StateProvider == this)
				codeSource.StateProvider = null;
			finished = true;
			session.Dispose();
			Finished?.Invoke(this, reason);
		}

		public void Apply()
		{
			session.NavigateToNextEdit();
		}

		private void OnRevertRequested(SessionEndReason reason)
		{
			// Ending the session first sets finished, so OnRedone does not prompt if it fires
			// during the undo.
			HandleDisposed(reason);
			checkpoint?.RevertToState();
		}

		private class UserPrompt : IUserPrompt
		{
			private CppBuildErrorTracker tracker;

			public UserPrompt(CppBuildErrorTracker tracker)
			{
				this.tracker = tracker;
			}

			public UiDispatcher Invoker => AppHost.GUIService.Invoker;

			public bool? AskUser(string question)
			{
				var result = ErrorReporter.AskYesNoCancel(question);
				if (result == CommonDialogResult.Cancel)
					return null;
				return result == CommonDialogResult.Yes;
			}

			/// <summary>
			/// A stored Yes or No is kept without asking; otherwise the user is asked, Cancel
			/// throws, and the answer is stored. Returns false on every path.
			/// </summary>
			public bool ResolveYesNoAsk(ref YesNoAsk setting, string question)
			{
				if (setting == YesNoAsk.Yes || setting == YesNoAsk.No)
					return false;

				var result = ErrorReporter.AskYesNoCancel(question);
				if (result == CommonDialogResult.Cancel)
					throw new OperationCanceledException();

				setting = result == CommonDialogResult.Yes ? YesNoAsk.Yes : YesNoAsk.No;
				return false;
			}
		}
	}

	/// <summary>
	/// Adds itself as a child of the latest parent undo unit so that unit can later be recognized
	/// as its scope; when the stack is empty, it relies on the stack's emptiness instead.
	/// </summary>
	private class UndoCheckpoint : IUndoStateReference, IOleUndoUnit
	{
		EditableDocument owner;
		readonly Microsoft.VisualStudio.Text.Editor.IWpfTextView view;
		readonly bool stackWasEmpty;

		public UndoCheckpoint(EditableDocument owner)
		{
			this.owner = owner;
			view = this.owner.textView;
			var prev = this.owner.GetUndoUnits();
			var last = prev?.LastOrDefault();
			stackWasEmpty = last == null;

			(last as IOleParentUndoUnit)?.Add(this);

		}

		public bool HasEditsSince
		{
			get
			{
				// FindUnit returns 0 (S_OK) only while the latest unit still holds this
				// checkpoint; any other result, or a latest unit that is not a parent, counts as
				// edits. If the stack started empty, any unit counts.
				var last = owner.GetUndoUnits()?.LastOrDefault();
				if (stackWasEmpty)
					return last != null;
				return (last as IOleParentUndoUnit)?.FindUnit(this) != 0;
			}
		}


		public void RevertToState()
		{
			int? count = null;
			if (stackWasEmpty && owner.textView == null)
				//The editor is gone, nothing to undo
				return;
			// A view other than the one captured when the checkpoint was made is refused.
			if (view != null && owner.textView != view)
				throw new Exception("The saved undo state was captured from a different editor");
			while (true)
			{
				var stack = owner.GetUndoUnits();
				if (stack == null)
					break;
				// count is null on the first pass, so the lifted comparison is false; later, 5
				// units followed by 5 again throws because the undo removed nothing.
				if (stack.Length >= count)
					throw new Exception("Undo operation did not undo anyhing");
				count = stack.Length;

				if (stackWasEmpty)
				{
					if (stack.Length == 0)
						break;
				}
				else
				{
					// This is the latest parent unit holding this checkpoint, searched from the
					// end; undo repeats until it is the last unit.
					var scope = Enumerable.Reverse(stack).OfType<IOleParentUndoUnit>().FirstOrDefault(IsCheckpointScope);
					if (scope == null)
						throw new Exception("Cannot locate the saved undo checkpoint in the undo stack");
					if (scope == stack.LastOrDefault())
						break;
				}
				// Each pass runs the standard Undo command on the undo manager's command target,
				// then re-reads the stack.
				var cmd = (IOleCommandTarget)owner.undoManager;
				var group = typeof(VSConstants.VSStd97CmdID).GUID;
				Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(cmd.Exec(ref group, (uint)VSConstants.VSStd97CmdID.Undo, 0, IntPtr.Zero, IntPtr.Zero));
			}
		}

		public event EventHandler Redone;

		void IOleUndoUnit.Do(IOleUndoManager pUndoManager)
		{
			Redone?.Invoke(this, EventArgs.Empty);
		}

		void IOleUndoUnit.GetDescription(out string pbstrDescription)
		{
			pbstrDescription = null;
		}

		void IOleUndoUnit.GetUnitType(out Guid pClsid, out int plID)
		{
			pClsid = new Guid();
			plID = 0;
		}

		void IOleUndoUnit.OnNextAdd()
		{ }

		/// <summary>
		/// FindUnit returns S_OK, which is 0, when the unit holds this checkpoint.
		/// </summary>
		private bool IsCheckpointScope(IOleParentUndoUnit unit) => unit.FindUnit(this) == 0;
	}
}
