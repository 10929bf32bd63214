/*
 * Checks a document renderer built over a text buffer. It looks at how a line is split into
 * elements, how a line and column pair maps to the element that contains it, and how setting a
 * backend tokenizes every line in order, each with the state left by the line before. The fence
 * tokenizer toggles a code state on lines starting with ```, so only the lines between two fences
 * get it as their token type.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZalmeZa.Editor.Coordinates;

public class DocumentRendererTests
{
	[Fact]
	public void ADocumentOverATextBufferShowsItsLinesSplitIntoWords()
	{
		var document = new DocumentRenderer(null, new TextBuffer("run --port 2331\n\tgo"), false, null, null);

		Assert.Equal(2, document.Lines.Count);
		var first = document.GetLine(0);
		// Runs of letters or digits stay together, while each hyphen and each space is its own
		// element, which gives seven elements for the first line.
		Assert.Equal(new[] { "run", " ", "-", "-", "port", " ", "2331" }, first.GetElements().Select(e => ((LineModel.ColumnNode)e).Text).ToArray());

		// Offset 7 of the first line is inside "port", which takes offsets 6 to 9.
		var position = document.TranslateCoordinatesToLanguageCoordinates(new SourceCoordinates(0, 7));
		Assert.Same(first, position.Line);
		Assert.Equal("port", ((LineModel.ColumnNode)position.Element).Text);
		Assert.Null(document.TranslateCoordinatesToLanguageCoordinates(new SourceCoordinates(5, 0)).Line);
	}

	/// <summary>
	/// One object serves as the backend, its tokenizer, the state carried between lines and the
	/// token kind.
	/// </summary>
	class FenceTokenizer : CompletionBase, FormatterState, IEditorBackend, TokenizerState, IColorMappable
	{
		public ItemFlags Flags => ItemFlags.None;
		public object RawValueForColorMapping => "code";
		public object PresenterCache { get; set; }
		public readonly List<int> TokenizedLines = new List<int>();
		public FormatterState Tokenizer => this;
		public void HandleClickWithModifiers(ClickArgs args) { }
		public SourceRange GetWordExtents(SourceCoordinates position, RangeOptions options) => SourceRange.Invalid;
		public TokenizationRequest CreateTokenizationRequestTemplate() => null;
		public TextOrCallback<IndexedHandler> HandleSmartIndentation(SourceCoordinates position, string lineBreak, CompletionRequest request) => default(TextOrCallback<IndexedHandler>);
		public bool IsSameState(TokenizerState other) => other == this;
		public void OnLineTokenized(LineTokenizedContext context) => TokenizedLines.Add(context.LineIndex);

		// Lines after a ``` fence are code (this tokenizer as their kind) up to the closing fence.
		public IEnumerable<ZalmeZa.Editor.LineToken> TokenizeLine(TokenizationRequest request, ref TokenizerState state)
		{
			if (request.SourceString.StartsWith("```"))
			{
				// A fence flips the state, from null to this on an opening fence and from this
				// back to null on a closing one; the fence line itself gets no tokens.
				state = state == null ? this : null;
				return null;
			}
			if (state == null)
				return null;
			// One token over the whole line, from offset 0 to its full length.
			return new[] { new ZalmeZa.Editor.LineToken(this, 0, request.SourceString.Length, request.SourceString) };
		}
	}

	[Fact]
	public void TheBackendTokenizesTheLinesWithTheStateOfTheLinesBefore()
	{
		var buffer = new TextBuffer("text\n```\ncode\n```\nmore");
		var document = new DocumentRenderer(null, buffer, false, null, null);
		var tokenizer = new FenceTokenizer();

		document.Backend = tokenizer;

		// Lines are tokenized from 0 to 4 in order, which lets each line start from the state that
		// the previous line left.
		Assert.Equal(new[] { 0, 1, 2, 3, 4 }, tokenizer.TokenizedLines.ToArray());
		Assert.All(document.GetLine(2).GetElements(), e => Assert.Same(tokenizer, ((TextElement)e).TokenType));
		Assert.All(document.GetLine(4).GetElements(), e => Assert.Null(((TextElement)e).TokenType));
	}
}
