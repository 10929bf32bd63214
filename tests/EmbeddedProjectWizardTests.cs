/*
 * Checks how the embedded wizard scores folders offered for import. One temporary folder gets a
 * `.scfg` file naming a platform and a `src/smc_gen/general` folder with a setup source; the other
 * folder stays empty. The first must match a project package with the `.scfg` as its project file,
 * score 2000, be named after its folder and use `.vgdbcmake`. The empty folder has no match and
 * scores 1000.
 */
using System.IO;
using Xunit;
using ZalmeZa.Documents;

/// <summary>
/// The portable embedded wizard as the import command (016 ProjectWizardHelper) asks it about a
/// folder: a folder that a smart configurator translator recognizes scores above a plain one.
/// </summary>
public class EmbeddedProjectWizardTests
{
	[Fact]
	public void ImportScoresAFolderBySmartConfiguratorMatch()
	{
		var dir = Path.Combine(Path.GetTempPath(), "epw-" + Path.GetRandomFileName());
		var plain = Path.Combine(Path.GetTempPath(), "epw-" + Path.GetRandomFileName());
		// Creating this path also creates `dir` and `dir/src`.
		var gen = Path.Combine(dir, "src", "smc_gen", "general");
		Directory.CreateDirectory(gen);
		Directory.CreateDirectory(plain);
		try
		{
			File.WriteAllText(Path.Combine(dir, "demo.scfg"), "<smc><general version=\"2.0.0.0\"><platform id=\"R5F565NEDxFC\"/></general></smc>");
			// The file is written empty.
			File.WriteAllText(Path.Combine(gen, "r_cg_hardware_setup.c"), "");

			var wizard = new EmbeddedProjectWizard(new GardaTec.Abstractions.ProjectWizardConstructionContext());

			var matched = (EmbeddedProjectWizard.ImportedProjectSummary)wizard.AnalyzeImportableDirectory(new DocumentPath(dir));
			Assert.Equal("com.dravidor.vendorbsp.renesas", matched.MatchedProject.ID);
			Assert.Equal(Path.Combine(dir, "demo.scfg"), matched.MatchResult.ProjectFile);
			// The recognized folder scores 2000, against 1000 for the empty one below.
			Assert.Equal(2000, matched.ProbingScore);
			Assert.Equal(Path.GetFileName(dir), matched.ProjectName);
			Assert.Equal(".vgdbcmake", matched.ProjectExtension);

			var unmatched = (EmbeddedProjectWizard.ImportedProjectSummary)wizard.AnalyzeImportableDirectory(new DocumentPath(plain));
			Assert.Null(unmatched.MatchedProject);
			Assert.Equal(1000, unmatched.ProbingScore);
		}
		finally
		{
			// Both folders are deleted recursively, whether or not the assertions passed.
			Directory.Delete(dir, true);
			Directory.Delete(plain, true);
		}
	}
}
