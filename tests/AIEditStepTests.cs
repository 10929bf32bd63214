using System;
using ZalmeZa.Documents;
using ZalmeZa.Parsing.SemanticOutline.Patcher;
using ObroVex.Templates;
using Xunit;

public class AIEditStepTests
{
	[Fact]
	public void AnExpandInstructionsReplyGivesItsOptionsWithTheMostLikelyOneFirst()
	{
		var request = new AdvancedPromptTemplate.PostprocessingRequest.ExpandInstructions
		{
			BeginLine = "--- begin ---",
			EndLine = "--- end ---",
			TitlePrefix = "Title:",
			MostLikelyOptionNumber = "Best:",
		};
		var reply = new[]
		{
			"---BEGIN---", "Title: Rename", "Rename foo to bar", "--- end ---",
			"--- begin ---", "Title: Inline", "Inline foo", "--- end ---",
			"Best: 2",
		};

		var result = (ObroVex.Session.SavedAISession.PostprocessingResults.ExpandedInstructions)new ExpandedInstructionsParser(null, request).ParseOptions(reply, null, 0);

		Assert.Equal(new[] { "Inline", "Rename" }, Array.ConvertAll(result.Options, o => o.Title));
		Assert.Equal("Inline foo\n", result.Options[0].Instructions);
	}

	[Fact]
	public void OverlappingEditsOfOneFileAreRefused()
	{
		var path = new DocumentPath("/src/a.c");
		var edits = new CoarseEditSet(new[]
		{
			new CoarseTextEdit(path, 0, 2, new[] { "x" }),
			new CoarseTextEdit(path, 1, 3, new[] { "y" }),
		});

		var ex = Assert.Throws<Exception>(() => edits.ApplyToText("a\nb\nc\nd", "a.c"));
		Assert.Contains("overlapping", ex.Message);
	}
}

public class AIReplyMergerTests
{
	static Document Sent(string name, int firstLine, params string[] lines)
	{
		var path = new DocumentPath("/src/" + name);
		return new Document
		{
			FileName = name,
			Lines = lines,
			RelevantRange = firstLine < 0 ? (ZalmeZa.Editor.Coordinates.SourceRange?)null : ZalmeZa.Editor.Coordinates.SourceRange.MakeSingleLine(firstLine, 0, 0),
			Source = new SnippetSource(path, true, 0, new EditTarget(path, null)),
		};
	}

	static Document Reply(string name, params string[] lines) => new Document { FileName = name, Lines = lines };

	[Fact]
	public void AnInteractiveDiffEditsOnlyTheChangedLinesAtTheExcerptsPlace()
	{
		var sent = Sent("main.c", 10, "int f()", "{", "    return 0;", "}");
		var patches = new SemanticPatchSet();

		new InteractiveDiffMerger(new[] { sent }, null).Merge(1, new[] { Reply("main.c", "int f()", "{", "    return 1;", "}") }, patches, out var rejected);

		Assert.Empty(rejected);
		var edit = Assert.Single(Assert.Single(patches.FileEdits).Edits);
		Assert.Equal(12, edit.Start);
		Assert.Equal(13, edit.Limit);
		Assert.Equal(new[] { "    return 1;" }, edit.NewLines);
	}

	[Fact]
	public void AnInteractiveDiffOfAFileThatWasNotSentIsRejected()
	{
		var patches = new SemanticPatchSet();

		new InteractiveDiffMerger(new[] { Sent("main.c", -1, "x") }, null).Merge(1, new[] { Reply("other.c", "y") }, patches, out var rejected);

		Assert.Equal("other.c", Assert.Single(rejected).EditID);
		Assert.Empty(patches.FileEdits);
	}

	[Fact]
	public void ARewrittenChunkReplacesTheSentFileAndAnUnsentOneBecomesANewFile()
	{
		var sent = Sent("main.c", -1, "a", "b");
		var patches = new SemanticPatchSet();

		new DefaultChunkMerger(new[] { sent }, null).Merge(1, new[] { Reply("main.c", "a", "c"), Reply("new.h", "#pragma once") }, patches);

		var edit = Assert.Single(Assert.Single(patches.FileEdits).Edits);
		Assert.Equal(int.MaxValue, edit.Limit);
		Assert.Equal(new[] { "a", "c" }, edit.NewLines);
		Assert.Equal("new.h", Assert.Single(patches.References).Reference.FileName);
	}
}

public class AISourceRequestTests
{
	static ComponentContext Call() => new ComponentContext(null);

	[Fact]
	public void AFileRequestByAShownNameIsAnsweredAndPulledAndOtherRequestsAreLeft()
	{
		var resolver = new DocumentResolver(null);
		var shown = new DocumentPath("/src/util.c");
		resolver.EnsureRegistered(shown);
		var fileRequest = new SourceRequests.FileContentsRequest(Call()) { FileName = "util.c" };
		var unknownRequest = new SourceRequests.FileContentsRequest(Call()) { FileName = "missing.c" };
		var debuggerRequest = new DebuggerRequests.AllThreadsRequest(Call());

		var found = new SymbolLocationResolver(new Document[0], resolver, null)
			.ResolveRequests(null, null, new IContextSource<ItemDescriptor>[] { fileRequest, unknownRequest, debuggerRequest }, out var remaining);

		Assert.Equal(shown, Assert.Single(found).FilePath);
		Assert.Contains("shown with the next message", fileRequest.Source.Response);
		Assert.StartsWith("Could not find", unknownRequest.Source.Response);
		Assert.Same(debuggerRequest, Assert.Single(remaining));
	}
}

public class AIToolSetTests
{
	static ComponentContext Call(string json) => new ComponentContext((ZalmeZa.FileFormats.JSONObject.Dictionary)JsonReader.ParseDocument(json));

	[Fact]
	public void AStepOffersOnlyTheToolsItsTemplateAllows()
	{
		var dataDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ai-tools-" + Guid.NewGuid().ToString("N"));
		var tools = new AIEngine(dataDir, null).CreateToolSet(AIToolSets.Source, EditMode.Default);

		var request = tools.CreateContext(Call("{\"id\": \"c1\", \"function\": {\"name\": \"FileContentsRequest\", \"arguments\": \"{\\\"FileName\\\": \\\"main.c\\\"}\"}}"));

		Assert.Equal("main.c", Assert.IsType<SourceRequests.FileContentsRequest>(request).FileName);
		Assert.Null(tools.CreateContext(Call("{\"id\": \"c2\", \"function\": {\"name\": \"AllThreadsRequest\", \"arguments\": \"{}\"}}")));
		Assert.Null(new AIEngine(dataDir, null).CreateToolSet(AIToolSets.None, EditMode.Default));
	}
}
