using System;
using System.Collections.Generic;
using Dravidor.GUI.Portable.AdvancedEditor;
using Dravidor.GUI.Portable.Tooltips;
using ZalmeZa.Building;
using ZalmeZa.Editor;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.TextDocumentCommands;

/// <summary>
/// A log document as the build-log viewer (GardaTec.Build.AdvancedBuildLogPresenter) shows it: its
/// lines in a text buffer that an editor view lays out, the selection made in the view, the search
/// bar, the build message that the viewer highlights, and the viewer itself (Host) while it is
/// shown. Subclasses keep the records behind the lines and read them back by line number.
/// </summary>
public abstract class BuildLogDocument : Dravidor.GUI.Portable.AdvancedEditor.ITextBuffer, EditorContext3, IDocumentSnapshot, ILogicalSelection, IDocumentStorage, IEditableDocument
{
	readonly DocumentRenderer _Renderer;
	IBuildLogHost _Host;
	AttachableBuildMessage _DocumentSpecificHighlight;

	protected BuildLogDocument(DocumentHost parent)
	{
		SystematicNode = parent;
		Text = new TextBuffer(null);
		_Renderer = new DocumentRenderer(this, Text, false, null, null);
		Selection = new EditorSelection(this);
		_Commands = new ReadOnlyCommands(this);
	}

	readonly ReadOnlyCommands _Commands;

	/// <summary>
	/// How many lines Page Up and Page Down move the caret.
	/// </summary>
	public int PageUpDownAmount { get; set; } = 20;

	public DocumentHost SystematicNode { get; }

	/// <summary>
	/// The shown text, one log line a text line.
	/// </summary>
	public TextBuffer Text { get; }

	public EditorSelection Selection { get; }

	/// <summary>
	/// The document's search bar; the viewer highlights its matches.
	/// </summary>
	public abstract LogDocumentSearcher SearchContext { get; }

	/// <summary>
	/// True once the lines are in the text; the viewer colours and shades nothing before.
	/// </summary>
	public abstract bool IsLoaded { get; }

	/// <summary>
	/// The record behind a shown line; an empty entry for a line the document does not have.
	/// </summary>
	public abstract LogEntry TryGetLineInfo(int line);

	/// <summary>
	/// The viewer that shows the document, null while it is hidden.
	/// </summary>
	public IBuildLogHost Host
	{
		get => _Host;
		set
		{
			_Host = value;
			OnHostChanged(value);
		}
	}

	protected virtual void OnHostChanged(IBuildLogHost host)
	{
	}

	/// <summary>
	/// The build message the viewer shows with the active colour (the one the user went to); null
	/// for none.
	/// </summary>
	public AttachableBuildMessage DocumentSpecificHighlight
	{
		get => _DocumentSpecificHighlight;
		set
		{
			_DocumentSpecificHighlight = value;
			_Host?.Invalidate();
		}
	}

	/// <summary>
	/// The marks of the left scroll bar, by line; null for a document that marks no lines.
	/// </summary>
	public virtual LogicalModel<ThemeColorKey> LeftScrollBarColors => null;

	/// <summary>
	/// The view that maps the search results on its lines for the middle scroll bar.
	/// </summary>
	public object MidScrollBarSource => _Renderer.View;

	/// <summary>
	/// Replaces the shown text by the lines and has the viewer redraw them.
	/// </summary>
	protected void SetLines(IEnumerable<string> lines)
	{
		Text.Text = string.Join("\n", lines);
		_Host?.Invalidate();
	}

	/// <summary>
	/// Scrolls the view so that the last line is shown.
	/// </summary>
	public void ScrollToEnd()
	{
		var viewport = _Renderer.View?.Viewport;
		if (viewport != null)
			viewport.Position = Math.Max(0, Text.NumberOfLines - 1);
		_Host?.Invalidate();
	}

	TextEditorBase Dravidor.GUI.Portable.AdvancedEditor.ITextBuffer.View => _Renderer.View;
	CopyRange Dravidor.GUI.Portable.AdvancedEditor.ITextBuffer.Selection => _Renderer.Selection;
	CompletionBase Dravidor.GUI.Portable.AdvancedEditor.ITextBuffer.Root => null;
	ILanguageInformation Dravidor.GUI.Portable.AdvancedEditor.ITextBuffer.LanguageInformation => _Renderer;
	AdvancedTooltipManager Dravidor.GUI.Portable.AdvancedEditor.ITextBuffer.TooltipManager => null;

	IDocumentSnapshot EditorContext3.Snapshot => this;
	ILogicalSelection EditorContext3.LogicalSelection => this;
	IDocumentStorage EditorContext3.Storage => this;

	/// <summary>
	/// A log is plain text: no language finds words in it.
	/// </summary>
	CompletionBase EditorContext3.WordExtentsProvider => null;

	SourceRange IDocumentSnapshot.SelectionRange => Selection.Range;
	SourceCoordinates ILogicalSelection.CaretPosition => Selection.Caret;

	public event EventHandler<SelectionEventArgs> CaretMoved;

	EditorEvent<TextBuffer, EditorEventArgs> IDocumentStorage.DocumentEdited => Text.ContentChanged;

	ISelectionCommands IEditableDocument.Selection => _Commands;
	IEditingCommands IEditableDocument.Editing => _Commands;
	IDocumentViewCommands IEditableDocument.View => _Commands;

	/// <summary>
	/// The view moves the caret and selects text as in an editor; the text itself cannot be
	/// changed. The viewer redraws after each move.
	/// </summary>
	class ReadOnlyCommands : ISelectionCommands, IEditingCommands, IDocumentViewCommands
	{
		readonly BuildLogDocument _Document;

		public ReadOnlyCommands(BuildLogDocument document)
		{
			_Document = document;
		}

		DocumentRenderer Renderer => _Document._Renderer;

		void Select(CharPosition anchor, CharPosition caret)
		{
			Renderer.Selection = new CopyRange(anchor, caret);
			_Document.CaretMoved?.Invoke(_Document, new SelectionEventArgs());
			_Document._Host?.Invalidate();
		}

		public void GoToVisualPosition(ILogWriter context, CharPosition position, ThreadPriority viewMode, bool extendSelection, bool enableCaretsAtInvisibleCharacters)
		{
			var selection = Renderer.Selection;
			Select(extendSelection && selection.IsValid ? selection.Start : position, position);
		}

		/// <summary>
		/// The word is the text element under the position.
		/// </summary>
		public void SelectCurrentWordEx(ILogWriter context, CharPosition position, bool enableCaretsAtInvisibleCharacters)
		{
			if (position.Element is LineModel.ColumnNode word)
				Select(new CharPosition(position.Line, word, 0), new CharPosition(position.Line, word, word.Length));
			else
				Select(position, position);
		}

		public void GoToRelativePosition(ILogWriter context, RelativePositionType direction, bool extendSelection)
		{
			var text = _Document.Text;
			int lineCount = text.NumberOfLines;
			var caret = _Document.Selection.Caret;
			int line = caret.IsValid ? Math.Min(caret.Line, lineCount - 1) : 0;
			int column = caret.IsValid ? caret.CharOffset : 0;
			int LineLength(int l) => text.GetLine(l).Text?.Length ?? 0;

			switch (direction)
			{
				case RelativePositionType.Left:
					if (column > 0)
						column--;
					else if (line > 0)
						column = LineLength(--line);
					break;
				case RelativePositionType.Right:
					if (column < LineLength(line))
						column++;
					else if (line + 1 < lineCount)
					{
						line++;
						column = 0;
					}
					break;
				case RelativePositionType.Up:
				case RelativePositionType.Down:
				case RelativePositionType.PageUp:
				case RelativePositionType.PageDown:
					int step = direction == RelativePositionType.Up || direction == RelativePositionType.Down ? 1 : _Document.PageUpDownAmount;
					line += direction == RelativePositionType.Up || direction == RelativePositionType.PageUp ? -step : step;
					line = Math.Max(0, Math.Min(lineCount - 1, line));
					column = Math.Min(column, LineLength(line));
					break;
				case RelativePositionType.LineStart:
					column = 0;
					break;
				case RelativePositionType.LineEnd:
					column = LineLength(line);
					break;
				case RelativePositionType.DocumentStart:
					line = column = 0;
					break;
				case RelativePositionType.DocumentEnd:
					line = lineCount - 1;
					column = LineLength(line);
					break;
			}

			var position = Renderer.TranslateCoordinatesToLanguageCoordinates(new SourceCoordinates(line, column));
			GoToVisualPosition(context, position, default(ThreadPriority), extendSelection, false);
		}

		public bool IsOverwriteMode => false;

		public void SelectAll(ILogWriter context)
		{
			var text = _Document.Text;
			int last = text.NumberOfLines - 1;
			Select(Renderer.TranslateCoordinatesToLanguageCoordinates(new SourceCoordinates(0, 0)), Renderer.TranslateCoordinatesToLanguageCoordinates(new SourceCoordinates(last, text.GetLine(last).Text?.Length ?? 0)));
		}

		/// <summary>
		/// Copies the selected text (a log is not cut from).
		/// </summary>
		public void CopyToClipboard(ILogWriter context, bool cut)
		{
			var range = _Document.Selection.Range;
			if (range.IsValid)
				SetClipboardText(EditorTextExtensions.GetText(_Document.Text, range));
		}

		static void SetClipboardText(string text)
		{
			System.Windows.Clipboard.SetText(text);
		}

		public void ScrollLines(ILogWriter context, int delta)
		{
			var viewport = Renderer.View?.Viewport;
			if (viewport == null)
				return;
			viewport.Position = Math.Max(0, Math.Min(_Document.Text.NumberOfLines - 1, viewport.Position + delta));
			_Document._Host?.Invalidate();
		}

		// The text of a log is not edited: typing, deleting, pasting and the like leave it as it is.
		public void ProcessTypedText(ILogWriter context, string text) { }
		public void DeleteText(ILogWriter context, bool backwards) { }
		public void PasteFromClipboard(ILogWriter context) { }
		public void ToggleOverwriteMode(ILogWriter context) { }
		public void HandleTab(ILogWriter context, bool shift) { }
		public void ChangeLineClass(ILogWriter context, ContentKind kind) { }
	}
}
