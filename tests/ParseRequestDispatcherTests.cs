/*
 * Tests that ParseRequestDispatcher turns one IParseRequest into a single SourceParseRequest for
 * the sink, then copies the sink's answer back onto the result it returns. The fakes record what
 * passes through them. Request logs every SetProgress value, Editor serves text from fixed lines,
 * and Parser keeps each request it is sent, filling in a result by request type and answering a
 * brace sink when one is present. The three cases cover word completion, member-select completion
 * after non-identifier text, and go-to-definition.
 */
using System.Collections.Generic;
using Dravidor.LanguageServices.Interfaces;
using Xunit;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing;

public class ParseRequestDispatcherTests
{
	class File : SourceTree
	{
	}

	/// <summary>
	/// Serves as both the parse handler and the view. ReplaceTextInRange does nothing, so the text
	/// never changes during a test.
	/// </summary>
	class Editor : ParseHandler, EditorView
	{
		readonly string[] _Lines;
		public Editor(SourceCoordinates caret, params string[] lines) { Coordinates = caret; _Lines = lines; }
		public SourceCoordinates Coordinates { get; set; }
		/// <summary>
		/// Reads only from the start line of the range, slicing it by the two char offsets.
		/// </summary>
		public string TextInRange(SourceRange range, bool clip) => _Lines[range.InclusiveStart.Line].Substring(range.InclusiveStart.CharOffset, range.ExclusiveEnd.CharOffset - range.InclusiveStart.CharOffset);
		public void ReplaceTextInRange(SourceRange range, string text) { }
	}

	class Request : IParseRequest
	{
		/// <summary>
		/// SetProgress fills this list, and the tests expect the dispatcher to report the end of
		/// the completion word through it.
		/// </summary>
		public readonly List<int> CompletionWordEnds = new List<int>();
		public SourceTree Tree { get; set; }
		public ParseInputData Input { get; set; }
		public ParseHandler Handler { get; set; }
		public ParseReasonWrapper Reason { get; set; }
		public CommandKind Kind { get; set; }
		public ViewRange VisibleRange { get; set; }
		public void SetProgress(int progress) => CompletionWordEnds.Add(progress);
	}

	class Completions : SemanticTokenSet
	{
		public CompletionResult GetResult(TextDocument2 document, SourceCoordinates location) => default(CompletionResult);
	}

	class Definitions : IGoToProvider
	{
		public GoToOutcome GetDefinition(IGoToRequest request) => default(GoToOutcome);
	}

	/// <summary>
	/// Serves every request at once, as the engine's handler does: the typed result, and the
	/// brace pair around the caret to the brace sink when one is given.
	/// </summary>
	class Parser : ISourceParseRequestSink
	{
		public readonly List<SourceParseRequest> Requests = new List<SourceParseRequest>();
		public readonly Completions CompletionList = new Completions();
		public readonly Definitions Definition = new Definitions();
		/// <summary>
		/// A fixed scope value that is compared against the result by reference.
		/// </summary>
		public readonly ScopeInfo Braces = new ScopeInfo(new[] { SourceRange.MakeSingleLine(0, 2, 3), SourceRange.MakeSingleLine(0, 9, 10) });

		public void Submit(SourceParseRequest request)
		{
			Requests.Add(request);
			(request as SourceParseRequest.Core)?.OptionalBraceSink?.SetResults(new[] { Braces });
			// The result is set according to the request's type; any other request type gets no
			// result.
			if (request is SourceParseRequest.CodeComplete complete)
				complete.Result = CompletionList;
			else if (request is SourceParseRequest.GoTo goTo)
				goTo.Result = Definition;
		}

		public bool SupportsType<T>() => true;
	}

	/// <summary>
	/// Kind and VisibleRange are left at their defaults; the input names "main.c" with empty text
	/// and the given request position.
	/// </summary>
	static Request MakeRequest(ParseReasonWrapper reason, SourceCoordinates requestPosition, Editor editor) => new Request
	{
		Tree = new File(),
		Input = new ParseInputData("main.c", "", requestPosition, default(TokenSpan), false),
		Handler = editor,
		Reason = reason,
	};

	[Fact]
	public void CompletionRequestExtendsTheWordToTheCaretAndReturnsTheParsersList()
	{
		var parser = new Parser();
		// The request position 6 is just after "obj.", and the caret is at 10, so the text between
		// them is "memb".
		var editor = new Editor(new SourceCoordinates(0, 10), "  obj.memb");
		var request = MakeRequest(ParseReasonWrapper.CompleteWord, new SourceCoordinates(0, 6), editor);

		// This case passes true and gets the Parser's scope back in Scopes; the second case passes
		// false and gets neither a brace sink nor any scopes.
		var result = new ParseRequestDispatcher(parser).Parse(request, true);

		// "memb" is an identifier, so the word is extended to the caret and 10 is reported exactly
		// once.
		Assert.Equal(new[] { 10 }, request.CompletionWordEnds);
		var sent = Assert.IsType<SourceParseRequest.CodeComplete>(Assert.Single(parser.Requests));
		// The CompleteWord reason gives an explicit completion request.
		Assert.True(sent.IsExplicit);
		Assert.Same(request.Tree, sent.Source);
		Assert.Same(editor, sent.Editor);
		Assert.Same(parser.CompletionList, result.FileInfo);
		Assert.Equal(new[] { parser.Braces }, result.Scopes);
	}

	[Fact]
	public void CompletionWordStaysWhenNonIdentifierTextWasTypedAndBraceScopesAreOnlyCollectedOnRequest()
	{
		var parser = new Parser();
		// The text from 6 to 10 is "m + ", which is not an identifier, so no word end is reported.
		var editor = new Editor(new SourceCoordinates(0, 10), "  obj.m + ");
		var request = MakeRequest(ParseReasonWrapper.MemberSelectAndHighlightBraces, new SourceCoordinates(0, 6), editor);

		var result = new ParseRequestDispatcher(parser).Parse(request, false);

		Assert.Empty(request.CompletionWordEnds);
		var sent = Assert.IsType<SourceParseRequest.CodeComplete>(Assert.Single(parser.Requests));
		// The member-select reason gives a completion request that is not explicit.
		Assert.False(sent.IsExplicit);
		Assert.Null(sent.OptionalBraceSink);
		Assert.Null(result.Scopes);
	}

	[Fact]
	public void GoToRequestCarriesTheCommandAndReturnsTheDefinitionProvider()
	{
		var parser = new Parser();
		// Go-to needs no editor, so the handler is null here.
		var request = MakeRequest(ParseReasonWrapper.Goto, new SourceCoordinates(3, 1), null);
		request.Kind = CommandKind.GotoDefinition;

		var result = new ParseRequestDispatcher(parser).Parse(request, false);

		var sent = Assert.IsType<SourceParseRequest.GoTo>(Assert.Single(parser.Requests));
		Assert.Equal(CommandKind.GotoDefinition, sent.GoToCommandKind);
		// The definition provider comes back in Symbols, and FileInfo stays null because no
		// completion was made.
		Assert.Same(parser.Definition, result.Symbols);
		Assert.Null(result.FileInfo);
	}
}
