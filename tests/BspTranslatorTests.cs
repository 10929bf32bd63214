using System.IO;
using Xunit;

/// <summary>
/// The smart configurator translators that BspRulesProvider gives by ID (BspContext and the
/// embedded wizard find them through AppHost.TranslatorEngine), and the BSP.cmake that a
/// translation writes from BspFlagsBuilder's core settings.
/// </summary>
public class BspTranslatorTests
{
	[Fact]
	public void RenesasProjectTranslatesIntoCoreVariables()
	{
		var dir = Path.Combine(Path.GetTempPath(), "bsptr-" + Path.GetRandomFileName());
		var gen = Path.Combine(dir, "src", "smc_gen", "general");
		Directory.CreateDirectory(gen);
		try
		{
			File.WriteAllText(Path.Combine(dir, "demo.scfg"), "<smc><general version=\"2.0.0.0\"><platform id=\"R5F565NEDxFC\"/></general></smc>");
			File.WriteAllText(Path.Combine(gen, "r_cg_hardware_setup.c"), "");
			File.WriteAllText(Path.Combine(gen, "r_cg_macrodriver.h"), "");

			var rules = new BspRulesProvider(KnownDataFiles.BSPTranslators, null);
			Assert.Null(rules.FindProvider("com.dravidor.vendorbsp.other"));
			var translator = rules.FindProvider("com.dravidor.vendorbsp.renesas");

			var match = translator.AnalyzeImportableDirectory(dir);
			Assert.Equal(Path.Combine(dir, "demo.scfg"), match.ProjectFile);
			Assert.True(match.SampleMatch > 0);

			var cmake = translator.Translate(new FilePathInfo(match.ProjectFile, dir)).CMakeContents;
			string root = dir.Replace('\\', '/');
			Assert.Contains($"set(_core_sources {root}/src/smc_gen/general/r_cg_hardware_setup.c {root}/src/smc_gen/general/r_cg_macrodriver.h)", cmake);
			Assert.Contains($"set(_core_includes {root}/src/smc_gen/general)", cmake);
			Assert.Contains("set(_core_ID R5F565NEDxFC)", cmake);
			// No linker script in the device: the variable is left out.
			Assert.DoesNotContain("_core_linker_script", cmake);
		}
		finally
		{
			Directory.Delete(dir, true);
		}
	}
}
