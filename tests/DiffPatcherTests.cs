/*
 * Tests how DiffPatcher turns diff replies into edits of the files that were sent. Each reply is
 * matched to a sent document by file name, and its hunks are located by the lines they contain.
 * Placed hunks become edits in the patch set, while hunks that cannot be placed are reported as
 * rejected.
 */
using System.Linq;
using ZalmeZa.Documents;
using ZalmeZa.Parsing.SemanticOutline.Patcher;
using Xunit;

public class DiffPatcherTests
{
	/// <summary>
	/// Builds a document as it was sent, with its path under /src and an edit target on that path.
	/// Reply carries only the diff lines.
	/// </summary>
	static Document Sent(string name, params string[] lines)
	{
		var path = new DocumentPath("/src/" + name);
		return new Document { FileName = name, Lines = lines, Source = new SnippetSource(path, true, 0, new EditTarget(path, null)) };
	}

	static Document Reply(string name, params string[] diff) => new Document { FileName = name, Lines = diff };

	[Fact]
	public void AHunkLocatedInTheSentFileBecomesAnEditOfItsChangedLines()
	{
		var sent = Sent("main.c", "int main()", "{", "    return 0;", "}");
		var patches = new SemanticPatchSet();

		new DiffPatcher(new[] { sent }, null).ApplyEdits(1, new[] { Reply("main.c", "@@ -1,4 +1,4 @@", " {", "-    return 0;", "+    return 1;", " }") }, patches, out var rejected);

		Assert.Empty(rejected);
		var edit = Assert.Single(Assert.Single(patches.FileEdits).Edits);
		Assert.Equal(sent.Source.Path, edit.File);
		// Start 2 and Limit 3 are the zero-based, half-open range of the line the hunk removes, "
		// return 0;", in the sent lines.
		Assert.Equal(2, edit.Start);
		Assert.Equal(3, edit.Limit);
		Assert.Equal(new[] { "    return 1;" }, edit.NewLines);
	}

	[Fact]
	public void AHunkThatMatchesTwoPlacesIsRejectedAndNothingIsEdited()
	{
		var sent = Sent("a.c", "x++;", "y++;", "x++;");
		var patches = new SemanticPatchSet();

		new DiffPatcher(new[] { sent }, null).ApplyEdits(1, new[] { Reply("a.c", "-x++;", "+x--;") }, patches, out var rejected);

		Assert.Contains("ambiguous", Assert.Single(rejected).Reason);
		Assert.Empty(patches.FileEdits);
	}

	[Fact]
	public void ARejectedFileDoesNotStopTheEditsOfTheFilesAfterIt()
	{
		var ambiguous = Sent("a.c", "x++;", "y++;", "x++;");
		var sent = Sent("main.c", "int main()", "{", "    return 0;", "}");
		var patches = new SemanticPatchSet();

		new DiffPatcher(new[] { ambiguous, sent }, null).ApplyEdits(1, new[] { Reply("a.c", "-x++;", "+x--;"), Reply("main.c", "@@ -1,4 +1,4 @@", " {", "-    return 0;", "+    return 1;", " }") }, patches, out var rejected);

		// Only the a.c reply is rejected, and main.c still gets its one edit.
		Assert.Contains("ambiguous", Assert.Single(rejected).Reason);
		var edit = Assert.Single(Assert.Single(patches.FileEdits).Edits);
		Assert.Equal(sent.Source.Path, edit.File);
		Assert.Equal(new[] { "    return 1;" }, edit.NewLines);
	}
}
