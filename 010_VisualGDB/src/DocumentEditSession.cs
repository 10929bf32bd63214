/*
 * Applies a structured edit transaction to one document's editor buffer and tracks the result as a
 * reviewable changeset. ApplyChanges first opens a view if none is attached. It then builds
 * scope-tagged operations against the current text and applies them in a single buffer edit,
 * matching newlines to the document. It returns a ParseSession that ties together the changeset
 * UI, the C++ source and an undo checkpoint. The checkpoint places a marker unit in the editor's
 * undo list; the session undoes back to it when the UI raises an action, and asks for confirmation
 * when the undo manager runs the marker.
 */
using System;
using System.Collections.Generic;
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
using ZalmeZa.Parsing.SemanticOutline;

class DocumentEditSession : StructurallyEditableDocument, IDisposable
{
	private readonly VisualGDBHost _Host;
	private readonly DocumentPath _Path;
	private readonly ChangesetActions _Actions;
	private readonly CodeModificationFlags _Flags;
	private IWpfTextView _View;
	private IOleUndoManager _UndoManager;
	private readonly bool _ReadOnly;

	public DocumentEditSession(VisualGDBHost host, DocumentPath path, ChangesetActions actions, CodeModificationFlags flags,
		IWpfTextView view)
	{
		_Host = host;
		_Path = path;
		_Actions = actions;
		_Flags = flags;
		_ReadOnly = ((flags & CodeModificationFlags.ReadOnly) != 0);
		SetTextView(view);
	}

	/// <summary>
	/// Only the first non-null view is attached and later calls are ignored, so the undo manager
	/// always comes from that view's buffer. The undo manager stays null when the buffer carries no
	/// IVsTextBuffer property.
	/// </summary>
	public void SetTextView(IWpfTextView view)
	{
		if (view == null)
			return;
		if (_View != null)
			return;
		_View = view;
		if (_View.TextBuffer.Properties.TryGetProperty(typeof(IVsTextBuffer), out IVsTextBuffer buffer))
			buffer.GetUndoManager(out _UndoManager);
	}

	public bool ReadOnly => _ReadOnly;

	public IChangesetAgent ApplyChanges(EditTransaction transaction, RootedSemanticOutlineNode[] analysisExclusions)
	{
		// Without a view, the document is opened through the host. A null result leaves _View
		// null, which leads to the throw below.
		if (_View == null)
		{
			var view = _Host.OpenTextView(_Path);
			if (view != _View)
				SetTextView(view);
		}

		if (_View == null)
			throw new Exception(string.Format("Failed to open {0}", _Path));

		// A version check is added only when the version number is positive. A missing source,
		// context or analysis result gives the default version, so no check is added.
		if (_View.TextBuffer.Properties.TryGetProperty(typeof(CppSource), out CppSource source))
		{
			var version = (source?.Context?.Document?.AnalysisResult as DocumentAnalysisResult)?.GetVersion() ?? default(AnalysisVersion);
			if (version.Number > 0)
				transaction.Add(new VersionCheck { Version = version });
		}

		// One snapshot serves both as the text the changeset is built from and as the coordinate
		// base for every operation. An ITextEdit takes positions relative to the snapshot that is
		// current when it is created, so earlier operations do not shift later ones.
		var currentText = _View.TextBuffer.CurrentSnapshot;
		var currentContent = currentText.GetText();

		var modifications = transaction.BuildChangeset(currentContent, _Path.FullPath);
		var operations = modifications.GetScopeTags();
		// When there are no tagged operations, null is returned before any changeset session is
		// created.
		if (operations.Length == 0)
			return null;

		var session = _Host.ChangesetManager.CreateSession(_View, modifications, _Actions);

		using (var edit = _View.TextBuffer.CreateEdit())
		{
			foreach (var op in operations)
			{
				// Line and character positions become absolute offsets. A range on a single line
				// reuses the start line for its end.
				var startLine = currentText.GetLineFromLineNumber(op.Range.InclusiveStart.Line);
				var endLine = startLine;
				if (!op.Range.IsSameLine)
					endLine = currentText.GetLineFromLineNumber(op.Range.ExclusiveEnd.Line);
				int start = startLine.Start + op.Range.InclusiveStart.CharOffset;
				int end = endLine.Start + op.Range.ExclusiveEnd.CharOffset;

				string replacement = op.NewText;
				// Only multi-line edit text is normalized. Example: in an LF document the
				// replacement "a\r\nb" contains a CR, which differs from the document, so it
				// becomes "a\nb". In a CRLF document, "a\nb" becomes "a\r\nb".
				if (op.Kind == DocumentModificationType.Edit && replacement != null && replacement.Contains('\n'))
				{
					// A document that contains no newline at all is treated as CRLF.
					bool editorUsesCRLF = ProbeNewLineType(currentContent, start).GetValueOrDefault(true);
					// The text is also normalized when the replacement mixes line endings.
					// Collapsing CRLF to LF first keeps the LF-to-CRLF pass from producing CR CR
					// LF.
					if (editorUsesCRLF != replacement.Contains('\r') || ShouldAlignReplacementNewlines(replacement))
					{
						replacement = replacement.Replace("\r\n", "\n");
						if (editorUsesCRLF)
							replacement = replacement.Replace("\n", "\r\n");
					}
				}

				// Null or empty text deletes the range, an empty range inserts the text, and
				// anything else replaces the range.
				if (replacement.IsNullOrEmpty())
					edit.Delete(new Microsoft.VisualStudio.Text.Span(start, end - start));
				else if (start == end)
					edit.Insert(start, replacement);
				else
					edit.Replace(start, end - start, replacement);
			}

			// All operations are committed as one buffer change.
			edit.Apply();
		}

		// RebuildEdits is called only once the buffer holds the applied text. The source passed on
		// may be null when the buffer has no CppSource property.
		session.RebuildEdits();
		return new ParseSession(this, modifications, source, session);
	}

	/// <summary>
	/// Finds the nearest LF to the offset, searching forward first and then backward, and reports
	/// whether a CR precedes it. It returns null when the text has no LF. The offset is clamped
	/// into 0..Length. Example: for "x\r\ny" and offset 4, there is no LF ahead; the LF at 2 is
	/// found behind, with a CR at 1, so the result is true.
	/// </summary>
	private static bool? ProbeNewLineType(string documentText, int offsetInCharacters)
	{
		if (offsetInCharacters < 0)
			offsetInCharacters = 0;
		if (offsetInCharacters > documentText.Length)
			offsetInCharacters = documentText.Length;

		for (int i = offsetInCharacters; i < documentText.Length; i++)
		{
			if (documentText[i] == '\n')
			{
				if (i > 0 && documentText[i - 1] == '\r')
					return true;
				else
					return false;
			}
		}

		for (int i = offsetInCharacters - 1; i >= 0; i--)
		{
			if (documentText[i] == '\n')
			{
				if (i > 0 && documentText[i - 1] == '\r')
					return true;
				else
					return false;
			}
		}

		return null;
	}

	/// <summary>
	/// Returns true only when the text has at least one CR and the CR and LF counts differ. The
	/// counter lf tallies CR and crlf tallies LF. Example: "a\r\nb\nc" has one CR and two LFs, so
	/// the result is true; "a\r\nb" gives false.
	/// </summary>
	static bool ShouldAlignReplacementNewlines(string value)
	{
		int lf = 0;
		int crlf = 0;
		foreach (var c in value)
		{
			if (c == '\r')
				lf++;
			else if (c == '\n')
				crlf++;
		}

		if (lf == 0)
			return false;
		if(lf == crlf)
			return false;
		return true;
	}

	/// <summary>
	/// Reads the undo list one unit at a time through its enumerator. Any exception ends the read
	/// and keeps whatever was gathered so far. A missing undo manager and an empty list both yield
	/// null rather than an empty array, so callers test for null.
	/// </summary>
	IOleUndoUnit[] GetCurrentUndoStack()
	{
		var result = new List<IOleUndoUnit>();
		IEnumOleUndoUnits en = null;
		try
		{
			_UndoManager?.EnumUndoable(out en);
			if (en != null)
			{
				var buf = new IOleUndoUnit[1];
				while (ErrorHandler.Succeeded(en.Next(1, buf, out uint actual)) && actual >= 1)
					result.Add(buf[0]);
			}
		}
		catch
		{ }

		if (result.Count == 0)
			return null;
		return result.ToArray();
	}

	public StructurallyEditableDocumentCheckpoint CreateCheckpoint(CheckpointKind kind)
	{
		// Falls back to the file on disk when no view or buffer is attached. The checkpoint marks
		// the undo state at the moment of the call.
		string content = _View?.TextBuffer?.CurrentSnapshot.GetText() ?? System.IO.File.ReadAllText(_Path.FullPath);
		return new StructurallyEditableDocumentCheckpoint(new UndoCheckpoint(this), content, null);
	}

	public void Dispose()
	{
		// Releases the document by path through the host. The view itself is closed only by
		// CloseView.
		_Host.CloseDocument(_Path);
	}

	public void CloseView()
	{
		if (_View != null)
			_View.Close();
	}

	public void Invalidate()
	{
		// Does nothing unless a view is attached and its buffer carries a non-null CppSource.
		if (_View != null && _View.TextBuffer.Properties.TryGetProperty(typeof(CppSource), out CppSource source) && source != null)
			source.Context?.Refresh(RefreshReason.ChangesetApplied);
	}

	/// <summary>
	/// Links one applied changeset to its UI session and to the buffer's C++ source. It captures an
	/// undo checkpoint at construction, right after the edits are applied. It stays registered as
	/// the source's completion session until Abort runs.
	/// </summary>
	private class ParseSession : IChangesetAgent, CppSource.ICompletionSession
	{
		private readonly DocumentEditSession _Owner;
		private readonly CppSource _Source;
		private readonly ChangesetTagger.ChangesetSession _Session;
		private UndoCheckpoint _Checkpoint;
		private bool _Aborted;
		private readonly ChangesetModel _Model;

		public ParseSession(DocumentEditSession owner, ChangesetModel model, CppSource source, ChangesetTagger.ChangesetSession session)
		{
			_Owner = owner;
			_Model = model;
			_Source = source;
			_Session = session;
			// A requested action only aborts the session. A raised action, handled below, aborts
			// and then undoes back to the checkpoint.
			_Session.ActionRequested += Abort;
			_Checkpoint = new UndoCheckpoint(_Owner);
			_Checkpoint.Changed += HandleCheckpointChanged;
			if (_Source != null)
				_Source.CompletionSession = this;
			_Session.ActionRaised += HandleActionRaised;
		}

		private void HandleCheckpointChanged(object sender, EventArgs e)
		{
			// Once the session is aborted, reaching the checkpoint no longer prompts. Otherwise, a
			// false or null answer, or a missing actions object, throws OperationCanceledException
			// out of the marker's Do.
			if (_Aborted)
				return;
			bool? confirm = _Owner?._Actions?.ConfirmChanges(new UserPrompt(_Owner._Host));
			if (!confirm.GetValueOrDefault())
				throw new OperationCanceledException();
		}

		public ChangesetModel Outline => _Model;

		/// <summary>
		/// Starts as true. Restart clears it before asking the source to parse again.
		/// </summary>
		public bool HasPendingParse { get; private set; } = true;

		public void SetBusy(bool busy)
		{
			_Session.AcceptEdits(busy);
		}

		public CppSource.IContextProvider ResolveAt(int position)
		{
			return _Session.CreateDiffPopup(position);
		}

		public event ChangesetCompletedHandler ParseCompleted;

		public void Restart()
		{
			HasPendingParse = false;
			_Source?.BeginParse();
		}

		public void Abort(SessionResult result)
		{
			// Detaches from the source only while it still points at this session, so a newer
			// session is left in place.
			if (_Source?.CompletionSession == this)
				_Source.CompletionSession = null;
			_Aborted = true;
			_Session.Dispose();
			ParseCompleted?.Invoke(this, result);
		}

		public void Finish()
		{
			_Session.FocusNextEdit();
		}

		private void HandleActionRaised(SessionResult result)
		{
			// Abort runs first so that _Aborted is already set and the Changed handler skips
			// confirmation during the undo.
			Abort(result);
			_Checkpoint?.RevertToState();
		}

		private class UserPrompt : IUserPromptHandler
		{
			private VisualGDBHost _Host;

			public UserPrompt(VisualGDBHost host)
			{
				_Host = host;
			}

			public CommandInvoker Invoker => ExtensibilityHelper.GetInstance().Invoker;

			/// <summary>
			/// Cancel maps to null, Yes maps to true, and any other answer maps to false.
			/// </summary>
			public bool? AskUser(string question)
			{
				var answer = ErrorLog.AskQuestion("{0}", new object[] { question });
				if (answer == CommonDialogResult.Cancel)
					return null;
				return answer == CommonDialogResult.Yes;
			}

			/// <summary>
			/// A value that is already Yes or No is left unchanged without asking. An Ask value is
			/// replaced by the user's Yes or No answer, and Cancel throws. Every path returns
			/// false.
			/// </summary>
			public bool ResolveYesNoAsk(ref YesNoAsk value, string question)
			{
				if (value == YesNoAsk.Yes || value == YesNoAsk.No)
					return false;
				var answer = ErrorLog.AskQuestion("{0}", new object[] { question });
				if (answer == CommonDialogResult.Cancel)
					throw new OperationCanceledException();
				value = answer == CommonDialogResult.Yes ? YesNoAsk.Yes : YesNoAsk.No;
				return false;
			}
		}
	}

	/// <summary>
	/// Marks a point in the editor's undo history by adding itself as a child of the last unit in
	/// the undo list. It records the view at capture time and whether the list was empty. Its Do
	/// raises Changed when the undo manager runs it.
	/// </summary>
	private class UndoCheckpoint : IUndoStateReference, IOleUndoUnit
	{
		private DocumentEditSession _Owner;
		private readonly IWpfTextView _View;
		private bool _StackWasEmpty;

		public UndoCheckpoint(DocumentEditSession owner)
		{
			_Owner = owner;
			_View = _Owner._View;
			// If the last unit is not a parent unit, the marker is added nowhere and later
			// searches cannot find it.
			var lastUnit = _Owner.GetCurrentUndoStack()?.LastOrDefault();
			_StackWasEmpty = lastUnit == null;
			(lastUnit as IOleParentUndoUnit)?.Add(this);
		}

		public bool HasEditsSince
		{
			get
			{
				// When the list started empty, any unit counts as an edit. Otherwise the last unit
				// must still hold the marker: FindUnit returns S_OK (0) when it finds it, and a
				// unit that is not a parent counts as edited.
				var lastUnit = _Owner.GetCurrentUndoStack()?.LastOrDefault();
				if (_StackWasEmpty)
					return lastUnit != null;
				return (lastUnit as IOleParentUndoUnit)?.FindUnit(this) != 0;
			}
		}

		/// <summary>
		/// Issues Undo repeatedly until the marker's parent is the last unit again. When the list
		/// started empty, it continues until the list reads as null.
		/// </summary>
		public void RevertToState()
		{
			int? previousCount = null;
			// There is nothing to undo when the list started empty and no view is attached.
			if (_StackWasEmpty && _Owner._View == null)
				return;
			// Undoing a different view's buffer would never reach this marker.
			if (_View != null && _Owner._View != _View)
				throw new Exception("The saved undo state was captured from a different editor");

			while (true)
			{
				var stack = _Owner.GetCurrentUndoStack();
				if (stack == null)
					break;
				// Each pass must shrink the list. A null previousCount makes the first comparison
				// false. Example: list lengths of 5, 4 and then 4 throw on the third pass.
				if (stack.Length >= previousCount)
					throw new Exception("Undo operation did not undo anyhing");
				previousCount = stack.Length;

				if (_StackWasEmpty)
				{
					if (stack.Length == 0)
						return;
				}
				else
				{
					// Searches from the end of the list for the parent unit that still holds the
					// marker. If that unit has already been undone, the checkpoint cannot be
					// reached.
					var checkpointOwner = stack.Reverse().OfType<IOleParentUndoUnit>().FirstOrDefault(ContainsCheckpoint);
					if (checkpointOwner == null)
						throw new Exception("Cannot locate the saved undo checkpoint in the undo stack");
					if ((object)checkpointOwner == stack.LastOrDefault())
						break;
				}

				// The undo manager is driven through its IOleCommandTarget with the standard Undo
				// command.
				var target = (IOleCommandTarget)_Owner._UndoManager;
				Guid commandGroup = typeof(VSConstants.VSStd97CmdID).GUID;
				ErrorHandler.ThrowOnFailure(target.Exec(ref commandGroup, (uint)VSConstants.VSStd97CmdID.Undo, 0, IntPtr.Zero, IntPtr.Zero));
			}
		}

		public event EventHandler Changed;

		void IOleUndoUnit.Do(IOleUndoManager undoManager)
		{
			Changed?.Invoke(this, EventArgs.Empty);
		}

		void IOleUndoUnit.GetDescription(out string description)
		{
			description = null;
		}

		void IOleUndoUnit.GetUnitType(out Guid clsid, out int id)
		{
			clsid = default(Guid);
			id = 0;
		}

		void IOleUndoUnit.OnNextAdd()
		{
		}

		private bool ContainsCheckpoint(IOleParentUndoUnit parent)
		{
			// FindUnit returns S_OK (0) when the marker is found in this parent.
			return parent.FindUnit(this) == 0;
		}
	}
}
