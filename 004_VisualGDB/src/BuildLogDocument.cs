using System;
using System.Collections.Generic;
using Dravidor.GUI.Portable.AdvancedEditor;
using Dravidor.GUI.Portable.Tooltips;
using ZalmeZa.Building;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// A log document as the build-log viewer (GardaTec.Build.AdvancedBuildLogPresenter) shows it: its
/// lines in a text buffer that an editor view lays out, the selection made in the view, the search
/// bar, the build message that the viewer highlights, and the viewer itself (Host) while it is
/// shown. Subclasses keep the records behind the lines and read them back by line number.
/// </summary>
public abstract class BuildLogDocument : Dravidor.GUI.Portable.AdvancedEditor.ITextBuffer, EditorContext3, IDocumentSnapshot, ILogicalSelection, IDocumentStorage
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
	}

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
}
