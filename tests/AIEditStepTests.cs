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
