using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ZalmeZa.Editor;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// The lines of a document as an editor view shows them, with the anchors kept in its text
/// (AddAnnotation). A detached copy (CreateDetachedCopy) keeps lines of its own, so an
/// augmentation set can put the view's lines into it (SetLine) while the view shows others.
/// </summary>
public class DocumentRenderer : IDetachedDocumentCopy, Dravidor.GUI.Portable.AdvancedEditor.ITextBuffer, Dravidor.GUI.Portable.AdvancedEditor.ILanguageInformation, IDisposable
{
	/// <summary>
	/// How many line elements were made for this document.
	/// </summary>
	internal int CreatedElementCount;

	readonly LineList _Lines = new LineList();
	readonly List<AnnotationEntry> _Annotations = new List<AnnotationEntry>();
	TokenizerState[] _LineStates = new TokenizerState[0];

	internal IDocumentLineList Lines => _Lines;

	public DocumentRenderer()
	{
	}

	/// <summary>
	/// A document that shows a text buffer: its lines follow the buffer's text (each line split
	/// into words, spaces and single characters), its view is a LineModel over them, and its
	/// service node is the owner's.
	/// </summary>
	public DocumentRenderer(ILineProvider owner, TextBuffer mergedDocument, bool trackHighlights, ISettingWriter<LineModelLogCategory> logWriter, CompletionBase language)
	{
		SystematicNode = owner?.SystematicNode;
		MergedDocument = mergedDocument;
		Root = language;
		View = new LineModel(_Lines, logWriter, trackHighlights);
		_Lines.AddRange(CreateTextLines());
		mergedDocument.ContentChanged.Subscribe(OnContentChanged, HandlerOptions.UIThread);
	}

	/// <summary>
	/// The text buffer the document shows; null for a document whose lines are put in directly.
	/// </summary>
	public TextBuffer MergedDocument { get; }

	public DocumentHost SystematicNode { get; }

	public TextEditorBase View { get; }

	/// <summary>
	/// A new augmentation set of the document's view: what it attaches to the lines goes away
	/// when it is disposed.
	/// </summary>
	public PromptDocumentHandle CreateHandle() => ((IAugmentableView)View).CreateAugmentation(this);

	public CopyRange Selection { get; set; }

	public CompletionBase Root { get; set; }

	public Dravidor.GUI.Portable.AdvancedEditor.ILanguageInformation LanguageInformation => this;

	public Dravidor.GUI.Portable.Tooltips.AdvancedTooltipManager TooltipManager { get; set; }

	IEditorBackend _Backend;

	/// <summary>
	/// Follows the lines as they are tokenized; when it is also a tokenizer (FormatterState), its
	/// tokens colour the lines.
	/// </summary>
	public IEditorBackend Backend
	{
		get => _Backend;
		set
		{
			_Backend = value;
			InvalidateLayout();
		}
	}

	/// <summary>
	/// Makes provider the backend (Backend), which tokenizes the lines again with it.
	/// </summary>
	public void UpdateParsingProvider(IEditorBackend provider) => Backend = provider;

	/// <summary>
	/// The tokenizer of the lines: the backend's, else the language's; null leaves the text plain.
	/// </summary>
	FormatterState Tokenizer => ((_Backend as FormatterState) ?? (Root as FormatterState))?.Tokenizer;

	/// <summary>
	/// Where the caret stands in the text: an empty selection at that place, which the view draws
	/// as the caret.
	/// </summary>
	public SourceCoordinates CaretPosition
	{
		get
		{
			var line = Selection.End.Line as LineModel.CollectionItem;
			if (line == null)
				return default(SourceCoordinates);
			return new SourceCoordinates(line.LineNumber, ((Selection.End.Element as LineModel.ColumnNode)?.StartOffset ?? 0) + Selection.End.Offset);
		}
		set
		{
			var position = TranslateCoordinatesToLanguageCoordinates(value);
			Selection = new CopyRange(position, position);
		}
	}

	/// <summary>
	/// Makes the lines again from the buffer's text, tokenizing them anew.
	/// </summary>
	public void InvalidateLayout()
	{
		if (MergedDocument != null)
			_Lines.Insert(0, _Lines.ToArray(), CreateTextLines());
	}

	LineModel.CollectionItem[] CreateTextLines()
	{
		var lines = MergedDocument.GetAllContent(false);
		var result = new LineModel.CollectionItem[lines.Length];
		var states = new TokenizerState[lines.Length];
		var tokenizer = Tokenizer;
		TokenizerState state = null;
		for (int i = 0; i < lines.Length; i++)
		{
			states[i] = state;
			var tokens = tokenizer?.TokenizeLine(new TokenizationRequest { LineIndex = i, SourceString = lines[i] }, ref state)?.ToArray() ?? new LineToken[0];
			var line = new TextBufferLine(this, i, lines[i], tokens);
			result[i] = line;
			_Backend?.OnLineTokenized(new LineTokenizedContext(i, lines[i], tokens, this, line.InsertMarks));
		}
		_LineStates = states;
		return result;
	}

	/// <summary>
	/// The tokenizer's state that a line was tokenized from (the state that the lines before it
	/// left); null for the first line, a line past the end, or a tokenizer that keeps none.
	/// </summary>
	public TokenizerState GetLineState(int line)
	{
		var states = _LineStates;
		return line >= 0 && line < states.Length ? states[line] : null;
	}

	void OnContentChanged(TextBuffer buffer, EditorEventArgs args)
	{
		InvalidateLayout();
	}

	/// <summary>
	/// Stops following the text buffer (the buffer outlives the documents shown over it).
	/// </summary>
	public void Dispose()
	{
		MergedDocument?.ContentChanged.TryUnsubscribe(OnContentChanged);
	}

	/// <summary>
	/// The shown line and element of a text position; a position past the last line has no line.
	/// </summary>
	public CharPosition TranslateCoordinatesToLanguageCoordinates(SourceCoordinates coordinates)
	{
		var line = GetLine(coordinates.Line);
		if (line == null)
			return new CharPosition(null, null, 0);
		return line.GetTokenAt(coordinates.CharOffset);
	}

	/// <summary>
	/// A line of the text buffer, numbered from 0, with its text split as DefaultTokenizer does.
	/// </summary>
	sealed class TextBufferLine : LineModel.CollectionItem, EditorLine
	{
		readonly List<TokenMark> _Tokens = new List<TokenMark>();
		readonly DocumentRenderer _Document;

		/// <summary>
		/// The text that no token covers is plain (a token without a kind).
		/// </summary>
		public TextBufferLine(DocumentRenderer document, int lineNumber, string text, LineToken[] tokens)
		{
			_Document = document;
			LineNumber = lineNumber;
			var covered = new List<LineToken>();
			int position = 0;
			foreach (var token in tokens.Where(t => t.Start >= 0 && t.End <= text.Length).OrderBy(t => t.Start))
			{
				if (token.Start < position)
					continue;
				if (token.Start > position)
					covered.Add(new LineToken(null, position, token.Start, text));
				covered.Add(token);
				position = token.End;
			}
			if (position < text.Length)
				covered.Add(new LineToken(null, position, text.Length, text));

			var builder = new TokenBuilder(document, this, 4);
			foreach (var token in DefaultTokenizer.Split(covered, text))
				_Tokens.Add(builder.CreateToken(token.Kind, token.GetText(text)));
		}

		public override IList<TokenMark> GetElements() => _Tokens;

		/// <summary>
		/// Puts the marks before the first element that starts at or after the column (at the end
		/// when none does); they take no characters, so the columns of the text stay.
		/// </summary>
		public void InsertMarks(int column, TokenMark[] marks)
		{
			int index = 0, offset = 0;
			while (index < _Tokens.Count && offset < column)
				offset += _Tokens[index++].Length;
			_Tokens.InsertRange(index, marks ?? new TokenMark[0]);
		}

		/// <summary>
		/// The anchors that the document keeps on this line.
		/// </summary>
		public IEnumerable<AnnotationEntry> GetTokens() => _Document.GetAnnotations(LineNumber);
	}

	internal LineModel.CollectionItem GetLine(int index)
	{
		if (index >= 0 && index < _Lines.Count)
			return _Lines[index];
		return null;
	}

	/// <summary>
	/// Adds an anchor at the position for the owner; kind tells a range's start (Primary) from its
	/// end (Secondary).
	/// </summary>
	public AnnotationEntry AddAnnotation(SourceCoordinates position, ItemKind kind, ITrackedObject owner)
	{
		AnnotationEntry entry = new AnnotationEntry(this, position, kind, owner);
		_Annotations.Add(entry);
		return entry;
	}

	/// <summary>
	/// The anchors on one line, in the order of their place in it.
	/// </summary>
	internal IEnumerable<AnnotationEntry> GetAnnotations(int line)
	{
		return _Annotations.Where(a => a.Coordinates.Line == line).OrderBy(a => a.Coordinates.CharOffset).ToArray();
	}

	internal void RemoveAnnotation(AnnotationEntry entry)
	{
		_Annotations.Remove(entry);
	}

	/// <summary>
	/// A copy with the same lines, detached from this document: replacing its lines leaves this
	/// document as it is.
	/// </summary>
	public DocumentRenderer CreateDetachedCopy()
	{
		DocumentRenderer copy = new DocumentRenderer();
		copy._Lines.AddRange(_Lines);
		return copy;
	}

	/// <summary>
	/// Puts the line at the index (one past the last line appends it) and tells the views.
	/// </summary>
	internal void SetLine(int index, LineModel.CollectionItem line)
	{
		if (index < 0 || index > _Lines.Count)
			throw new IndexOutOfRangeException($"Invalid line index {index} out of {_Lines.Count}");
		if (index == _Lines.Count)
		{
			_Lines.Insert(index, new LineModel.CollectionItem[0], new[] { line });
			return;
		}
		_Lines.Insert(index, new[] { _Lines[index] }, new[] { line });
	}

	/// <summary>
	/// Splits tokens of a line into words, runs of spaces and single other characters, each
	/// keeping the kind of the token it came from.
	/// </summary>
	public static class DefaultTokenizer
	{
		public static IEnumerable<LineToken> Split(IEnumerable<LineToken> tokens, string text)
		{
			foreach (LineToken token in tokens)
			{
				int start = token.Start;
				while (start < token.End)
				{
					int end = start + 1;
					if (Lexer2.IsIdentifierChar(text[start]))
					{
						while (end < token.End && Lexer2.IsIdentifierChar(text[end]))
							end++;
					}
					else if (char.IsWhiteSpace(text[start]))
					{
						while (end < token.End && char.IsWhiteSpace(text[end]))
							end++;
					}
					yield return new LineToken(token.Kind, start, end, text);
					start = end;
				}
			}
		}
	}

	/// <summary>
	/// Makes the text elements of one line one after another: each starts where the previous one
	/// ended, and a tab takes the text to the next multiple of tabSize columns.
	/// </summary>
	public class TokenBuilder
	{
		readonly Dravidor.GUI.Portable.AdvancedEditor.ITextBuffer _Document;
		readonly IInstructionNode _Line;
		readonly int _TabSize;
		int _Offset, _Column;

		public TokenBuilder(object document, IInstructionNode line, int tabSize)
		{
			_Document = document as Dravidor.GUI.Portable.AdvancedEditor.ITextBuffer;
			_Line = line;
			_TabSize = tabSize;
		}

		public TokenMark CreateToken(IColorMappable kind, string text)
		{
			int width = 0;
			foreach (char c in text)
				width = c == '\t' ? (_Column + width) / _TabSize * _TabSize + _TabSize - _Column : width + 1;

			TextToken token = new TextToken(_Document, text, kind, width);
			token.Site = new LineModel.SourceAnchor(_Line) { Offset = _Offset, Column = _Column };
			_Offset += text.Length;
			_Column += width;
			return token;
		}
	}

	/// <summary>
	/// A piece of text in a line, drawn with the colour of its kind.
	/// </summary>
	sealed class TextToken : LineModel.ColumnNode, TextElement
	{
		readonly int _Width;

		public TextToken(Dravidor.GUI.Portable.AdvancedEditor.ITextBuffer document, string text, IColorMappable kind, int width)
			: base(document, text)
		{
			TokenType = kind;
			_Width = width;
		}

		public IColorMappable TokenType { get; }

		public override int Length => Text.Length;

		public override int Width => _Width;

		/// <summary>
		/// The length characters from offset start, placed where they stand in this token.
		/// </summary>
		public override LineModel.ColumnNode Split(int length, int start)
		{
			TextToken part = new TextToken(document, Text.Substring(start, length), TokenType, length);
			part.Site = new LineModel.SourceAnchor(Site.Owner) { Offset = StartOffset + start, Column = StartColumn + start };
			return part;
		}
	}

	sealed class LineList : IDocumentLineList
	{
		readonly List<LineModel.CollectionItem> _Items = new List<LineModel.CollectionItem>();

		public event EventHandler<LinesChangedEventArgs> LinesChanged;

		public event EventHandler<LinesReplacedEventArgs> LinesReplaced;

		public int Count => _Items.Count;

		public LineModel.CollectionItem this[int index] => _Items[index];

		public void AddRange(IEnumerable<LineModel.CollectionItem> lines)
		{
			_Items.AddRange(lines);
			LinesChanged?.Invoke(this, new LinesChangedEventArgs(null, true));
		}

		/// <summary>
		/// Replaces the old lines, which start at the index, by the new ones. The lines keep their
		/// numbers: a detached copy holds lines of other documents.
		/// </summary>
		public void Insert(int index, LineModel.CollectionItem[] oldLines, LineModel.CollectionItem[] newLines)
		{
			_Items.RemoveRange(index, oldLines.Length);
			_Items.InsertRange(index, newLines);
			SourceRange replaced = new SourceRange(new SourceCoordinates(index, 0), new SourceCoordinates(index + oldLines.Length, 0));
			LinesReplaced?.Invoke(this, new LinesReplacedEventArgs(oldLines, newLines, new LinesReplacedEventArgs.Edit(replaced, new SourceCoordinates(index + newLines.Length, 0)), true, false));
		}

		public IEnumerator<LineModel.CollectionItem> GetEnumerator() => _Items.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
