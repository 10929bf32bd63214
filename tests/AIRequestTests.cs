/*
 * Tests three parts of AI editing requests: mapping a request's paths onto another file system,
 * building prompt context that quotes snippets under JSON file headers, and grouping coarse edits
 * by file in a patch set.
 */
using System.Linq;
using ObroVex.Session;
using Xunit;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.Parsing.SemanticOutline.Patcher;

public class AIRequestTests
{
	/// <summary>
	/// Only the file path varies; the other scope arguments are fixed.
	/// </summary>
	static PersistentScope Scope(string path) => new PersistentScope(new DocumentPath(path), 1, default, new ReferencedNodeQuotingMode.Full());

	[Fact]
	public void PathTransformationMapsFileAndScopesOfACopy()
	{
		var request = new ScopedAIEditingRequest
		{
			TemplateID = "t",
			PrimaryFile = new DocumentPath("/remote/main.c"),
			Scopes = new ScopedAIEditingRequest.RequestScopeSummary { PrimaryScope = Scope("/remote/main.c"), SecondaryScopes = new[] { Scope("/remote/a.h"), default } },
		};

		// The remote prefix becomes a local one, and invalid paths, such as that of the default
		// scope, pass through unchanged.
		var local = request.WithPathTransformation(p => p.IsValid ? new DocumentPath(p.FullPath.Replace("/remote/", "c:\\src\\")) : p);

		Assert.Equal("c:\\src\\main.c", local.PrimaryFile.FullPath);
		Assert.Equal("t", local.TemplateID);
		// The scope without a file is dropped; the original request keeps its paths.
		Assert.Equal(new[] { "c:\\src\\main.c", "c:\\src\\a.h" }, local.Scopes.AllScopes.Select(s => s.FilePath.FullPath).ToArray());
		Assert.Equal("/remote/main.c", request.PrimaryFile.FullPath);
		Assert.Equal("/remote/a.h", request.Scopes.SecondaryScopes[0].FilePath.FullPath);
	}

	[Fact]
	public void ContextQuotesEachSnippetUnderAHeaderOfItsFile()
	{
		var sb = new ContextBuilder();
		sb.AddLine("Fix it");
		// Excerpt mode gives a #FILE_EXCERPT header with only fileName. Default mode gives #FILE
		// with name and showing: allLines when there is no RelevantRange, relevantLines when there
		// is one.
		sb.AddSnippet(new Document { FileName = "main.c", Language = "c", Lines = new[] { "int x;" }, RelevantRange = SourceRange.Make(3, 0, 4, 0) }, EditMode.Excerpt);
		// The quotes in the name come out escaped inside the JSON header.
		sb.AddSnippet(new Document { FileName = "a \"q\".h", Language = "cpp", Lines = new[] { "#pragma once" } }, EditMode.Default);
		// Without Lines the snippet still gets an empty fenced block.
		sb.AddSnippet(new Document { FileName = "b.c", Language = "c", RelevantRange = SourceRange.Make(1, 0, 2, 0) }, EditMode.Default);

		// A blank line separates the prompt from the first snippet; the header is a JSON object.
		Assert.Equal("Fix it\n\n#FILE_EXCERPT: {\"fileName\":\"main.c\"}\n```c\nint x;\n```\n\n"
			+ "#FILE: {\"name\":\"a \\\"q\\\".h\",\"showing\":\"allLines\"}\n```cpp\n#pragma once\n```\n\n"
			+ "#FILE: {\"name\":\"b.c\",\"showing\":\"relevantLines\"}\n```c\n```\n", sb.GetText());
	}

	[Fact]
	public void PatchSetGroupsEditsByFileInTheirOrder()
	{
		EventContext context = new SemanticPatchSet();
		context.AddEdit(new CoarseTextEdit { File = new DocumentPath("/src/a.c"), Start = 5 });
		context.AddEdit(new CoarseTextEdit { File = new DocumentPath("/src/b.c"), Start = 1 });
		context.AddEdit(new CoarseTextEdit { File = new DocumentPath("/src/a.c"), Start = 2 });

		var files = ((SemanticPatchSet)context).FileEdits;
		Assert.Equal(new[] { "/src/a.c", "/src/b.c" }, files.Select(f => f.Path.FullPath).ToArray());
		// Files are listed in first-seen order, and each keeps its edits in the order they were
		// added: 5 before 2, even though b.c came between them.
		Assert.Equal(new[] { 5, 2 }, files[0].Edits.Select(e => e.Start).ToArray());
	}
}
