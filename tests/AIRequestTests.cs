using System.Linq;
using ObroVex.Session;
using Xunit;
using ZalmeZa.Documents;
using ZalmeZa.Parsing.SemanticOutline;

public class AIRequestTests
{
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

		var local = request.WithPathTransformation(p => p.IsValid ? new DocumentPath(p.FullPath.Replace("/remote/", "c:\\src\\")) : p);

		Assert.Equal("c:\\src\\main.c", local.PrimaryFile.FullPath);
		Assert.Equal("t", local.TemplateID);
		// The scope without a file is dropped; the original request keeps its paths.
		Assert.Equal(new[] { "c:\\src\\main.c", "c:\\src\\a.h" }, local.Scopes.AllScopes.Select(s => s.FilePath.FullPath).ToArray());
		Assert.Equal("/remote/main.c", request.PrimaryFile.FullPath);
		Assert.Equal("/remote/a.h", request.Scopes.SecondaryScopes[0].FilePath.FullPath);
	}
}
