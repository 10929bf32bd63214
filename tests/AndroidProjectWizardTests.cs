using System.Collections.Generic;
using VisualGDB.Interfaces.Plugins;
using Xunit;

public class AndroidProjectWizardTests
{
	class Wizard : AndroidProjectWizard
	{
		public void Select(IVCProject project, out IVCConfiguration debug, out IVCConfiguration release) => SelectDebugAndReleaseConfigs(project, out debug, out release);
	}

	// A new Android project keeps one Debug and one Release configuration: of several, the Win32
	// one stays and the others are removed; a configuration of another name is left alone.
	[Fact]
	public void KeepsTheWin32DebugAndReleaseConfigurationsAndRemovesTheOtherPlatforms()
	{
		var removed = new List<string>();
		IVCConfiguration Configuration(string name) => MemoryExplorerTests.Answering<IVCConfiguration>.Make((member, args) =>
		{
			if (member == "get_Name" || member == "get_NameIncludingPlatform")
				return name;
			if (member == "Remove")
				removed.Add(name);
			return null;
		});
		var configurations = new[] { Configuration("Debug|x64"), Configuration("Debug|Win32"), Configuration("Release|x64"), Configuration("Release|Win32"), Configuration("Profile|Win32") };
		var project = MemoryExplorerTests.Answering<IVCProject>.Make((member, args) => member == "get_Configurations" ? configurations : null);

		new Wizard().Select(project, out IVCConfiguration debug, out IVCConfiguration release);

		Assert.Same(configurations[1], debug);
		Assert.Same(configurations[3], release);
		Assert.Equal(new[] { "Debug|x64", "Release|x64" }, removed);
	}
}
