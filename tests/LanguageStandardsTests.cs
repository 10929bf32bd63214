using System.Linq;
using BSPEngine;
using VisualGDB.Wizard.Windows;
using Xunit;

/// <summary>
/// The language standards of the project wizards (part 004), read from LanguageStandards.xml
/// beside the core.
/// </summary>
public class LanguageStandardsTests
{
	/// <summary>
	/// The standard chosen in a project wizard adds its -std= option to the C++ flags of the new
	/// project (a C standard to the C flags), as the Windows wizard's state and the Linux target
	/// page apply it (CLanguageStandard.Apply; their pages are WPF, which Mono lacks).
	/// </summary>
	[Fact]
	public void ChosenStandardGoesToTheFlagsOfItsLanguage()
	{
		var flags = ToolFlags.Default;
		KnownDataFiles.LanguageStandards.Value.FirstOrDefault(s => s.Name == "GNU++17").Apply(ref flags);
		Assert.Contains("-std=gnu++17", flags.CXXFLAGS);
		Assert.DoesNotContain("-std=", flags.CFLAGS ?? "");

		flags = ToolFlags.Default;
		KnownDataFiles.LanguageStandards.Value.FirstOrDefault(s => s.Name == "C11").Apply(ref flags);
		Assert.Contains("-std=c11", flags.CFLAGS);
		Assert.DoesNotContain("-std=", flags.CXXFLAGS ?? "");
	}
}
