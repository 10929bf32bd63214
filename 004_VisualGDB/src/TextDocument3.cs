/*
 * Builds an editable document from a renderer and a syntax highlighter, and exposes three command
 * objects: selection, view and editing. Each command object keeps a back-reference to the owning
 * document. Typed text goes through EditingCommands: the caret position is read from the renderer
 * and normalized by the selection commands. The text is then passed to the renderer's Open, and
 * the caret moves right when the returned flags ask for it. Several commands have empty bodies,
 * and the undo members return null.
 */
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
using ZalmeZa.Editor;

public class TextDocument3 : IEditableDocument, IKeywordHighlightingEditor
{
	readonly IDeviceStream _Renderer;
	readonly TextEditorBase _SyntaxHighlighter;
	SelectionCommands _Selection;
	IEditFilter _EditFilter;
	readonly IDocumentViewCommands _ViewCommands;
	readonly IEditingCommands _EditingCommands;

	public TextDocument3(IDeviceStream renderer, TextEditorBase syntaxHighlighter)
	{
		_Renderer = renderer;
		_SyntaxHighlighter = syntaxHighlighter;
		// The selection commands are created after both fields are assigned because their base
		// constructor reads owner._SyntaxHighlighter and owner._Renderer; reordering would pass
		// unassigned nulls.
		_Selection = new SelectionCommands(this);
		_ViewCommands = new DocumentViewCommands(this);
		_EditingCommands = new EditingCommands(this);
	}

	public IEditFilter EditFilter { get => _EditFilter; set => _EditFilter = value; }
	/// <summary>
	/// Write-only; the value is forwarded to the selection commands and not stored here.
	/// </summary>
	public int PageUpDownAmount { set => _Selection.PageUpDownAmount = value; }
	/// <summary>
	/// No undo manager is supplied, so callers must cope with null.
	/// </summary>
	public IUndoManager Undo => null;
	public ISelectionCommands Selection => _Selection;

	class SelectionCommands : SyntaxHighlightingSelectionCommands, ISelectionCommands, IKeywordHighlightingEditor
	{
		readonly TextDocument3 _Owner;
		public SelectionCommands(TextDocument3 owner) : base(owner._SyntaxHighlighter, owner._Renderer) => _Owner = owner;

		public void SelectCurrentWord(ILogWriter uiContext) { }
		public void SelectCurrentWordEx(ILogWriter uiContext, CharPosition position, bool appendToSelection) { }

		public override void GoToVisualPosition(ILogWriter uiContext, CharPosition position, ThreadPriority fixXBeforeAction, bool forward, bool keepSelection)
		{
			// A caret inside a ConstantSparseTokenBate snaps to offset 0, for example offset 3 of
			// a token ending at 5. At the token's end offset the caret stays only when
			// EnumerateParents yields nothing.
			if (position.Element is ConstantSparseTokenBate dq && position.Offset > 0)
			{
				if (position.Offset != dq.EndOffset || LineModel.EnumerateParents(position.Line, dq, 1, 1).Any())
					position = new CharPosition(position.Line, position.Element, 0);
			}
			else if (position.Element is OppositeBracketTokenSymbolBulk)
			{
				// On a OppositeBracketTokenSymbolBulk, the caret goes to the start of the first
				// enclosing ConstantSparseTokenBate; if there is none, the position is unchanged.
				var token = LineModel.EnumerateParents(position.Line, position.Element, 1, 1)?.OfType<ConstantSparseTokenBate>()?.FirstOrDefault();
				if (token != null)
					position = new CharPosition(position.Line, token, 0);
			}

			base.GoToVisualPosition(uiContext, position, fixXBeforeAction, forward, keepSelection);
		}

		internal CharPosition NormalizeSelectionPosition(CharPosition vq)
		{
			// At an element's end, the caret moves to offset 0 of the next leaf on the right, such
			// as end 4 of A becoming (line, B, 0). When the search returns the same element, the
			// position is kept.
			if (vq.Offset == vq.Element?.EndOffset)
			{
				ILocator du2 = null;
				var l0 = FindAdjacentLeafElementEx(RelativePositionType.Right, vq, ref du2, false);
				if (l0.Element == vq.Element)
					return vq;

				return new CharPosition(l0.Line, l0.Element, 0);
			}

			if (vq.Element == null)
			{
				// With no element on a CollectionItem line, the caret goes to the first token,
				// which is null if the line has no tokens.
				if (vq.Line is LineModel.CollectionItem mx)
				{
					var jc = mx.GetTokens()?.FirstOrDefault();
					return new CharPosition(vq.Line, jc, 0);
				}
			}

			return vq;
		}
	}

	class DocumentViewCommands : IDocumentViewCommands, IKeywordHighlightingEditor
	{
		readonly TextDocument3 _Owner;

		public DocumentViewCommands(TextDocument3 renderer) => _Owner = renderer;

		public void ScrollLines(ILogWriter uiContext, int lines) { }
	}
	public IDocumentViewCommands View => _ViewCommands;

	class EditingCommands : IEditingCommands, IKeywordHighlightingEditor
	{
		readonly TextDocument3 _Owner;

		public EditingCommands(TextDocument3 renderer) => _Owner = renderer;

		public bool IsOverwriteMode => false;

		public void DeleteText(ILogWriter uiContext, bool backwards) { }

		public void ProcessTypedText(ILogWriter uiContext, string text)
		{
			var position = _Owner._Renderer.VirtualActiveCaretPosition;
			// The var pattern always matches, so the null check alone decides whether the caret
			// sits at a SparseTokenBase's end.
			if ((position.Element as SparseTokenBase) is var token && token != null && position.Offset == token.EndOffset)
			{
				// A single zero byte is written only when both the RenderLine and EnumerateLines
				// queries come back empty.
				if (!_Owner._SyntaxHighlighter.RenderLine(position.Line, token, 1, 1).Any() && !_Owner._SyntaxHighlighter.EnumerateLines(position.Line, 1, 1, false).Any())
				{
					_Owner._Renderer.Write(new byte[1]);
				}
			}
			else if (position.Element == null)
			{
				if (position.Line is LineModel.CollectionItem mx)
				{
					if (mx.GetTokens()?.Count == 0)
					{
						_Owner._Renderer.Write(new byte[1]);
					}
				}
			}
			// The caret is normalized before Open, so typed text lands at the start of the
			// following element rather than the end of the previous one.
			_Owner._Renderer.VirtualActiveCaretPosition = _Owner._Selection.NormalizeSelectionPosition(position);
			// Open returns flags; when the AdvanceCaret bit is set, the caret steps right once and
			// is normalized again.
			if ((_Owner._Renderer.Open(text) & FlagProcessResult.AdvanceCaret) != 0)
			{
				_Owner._Selection.GoToRelativePosition(uiContext, RelativePositionType.Right, false);
				_Owner._Renderer.VirtualActiveCaretPosition = _Owner._Selection.NormalizeSelectionPosition(_Owner._Renderer.VirtualActiveCaretPosition);
			}
		}

		public void CopyToClipboard(ILogWriter uiContext, bool cut) { }

		public void PasteFromClipboard(ILogWriter uiContext) { }

		public void DuplicateText(ILogWriter uiContext) { }

		public void SelectAll(ILogWriter uiContext) { }

		public void ToggleOverwriteMode(ILogWriter uiContext) { }

		public void HandleTab(ILogWriter uiContext, bool shift)
		{
			// The shift argument is ignored; the caret jumps to the line's first element, and only
			// when both positions are valid.
			var renderer = _Owner._Renderer;

			var position = renderer.VirtualActiveCaretPosition;
			if (position.IsValid)
			{
				var position2 = TextNavigation.FindBeginningOfFirstElementInLine(position);
				if (position2.IsValid)
					renderer.VirtualActiveCaretPosition = position2;
			}
		}
	}
	public IEditingCommands Editing => _EditingCommands;

	public IUndoStateReference CreateUndoStateReference() => null;
}
