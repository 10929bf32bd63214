/*
 * Checks what LaunchSettingsFactory.CreateProjectInfo takes from a stub project: the active
 * configuration and platform, and, for a configuration that is not a makefile one, its expanded
 * target and solution paths and the .natvis files.
 */
using System.Collections.Generic;
using VisualGDB.Interfaces.Plugins;
using Xunit;

/// <summary>
/// What the IDE tells a session about its project (LaunchSettingsFactory.CreateProjectInfo, as
/// the add-in's build contexts and launches ask for it): the selected configuration, and the
/// target and solution of a VisualGDB-platform configuration that is not a makefile one.
/// </summary>
[Collection("AppHost")]
public class ProjectInfoForSessionsTests
{
	/// <summary>
	/// Stubs from MemoryExplorerTests.Answering answer each member by name: ExpandMacros looks up
	/// the macros dictionary, property getters return fixed values, and anything else gets null.
	/// </summary>
	static IProjectInfo Project(bool makefileConfiguration)
	{
		var macros = new Dictionary<string, string> { ["$(TargetPath)"] = "/out/app", ["$(SolutionPath)"] = "/src/all.sln" };
		var configuration = MemoryExplorerTests.Answering<IVCConfiguration>.Make((name, args) =>
			name == "ExpandMacros" ? (macros.TryGetValue((string)args[0], out var value) ? value : null)
			: name == "get_PlatformName" ? "VisualGDB"
			: name == "get_IsMakefileConfiguration" ? (object)makefileConfiguration
			: null);
		return MemoryExplorerTests.Answering<IProjectInfo>.Make((name, args) =>
			name == "get_ActiveConfiguration" ? new ConfigurationIdentifier("Debug", "VisualGDB")
			: name == "GetConfiguration" ? MemoryExplorerTests.Answering<ConfigurationBase>.Make((n, a) => n == "get_Configuration" ? configuration : null)
			: name == "GetPropertyValues" && (string)args[0] == ".natvis" ? new[] { "/src/app.natvis" }
			: name == "get_FullName" ? "/src/app.vcxproj"
			: null);
	}

	[Fact]
	public void AVisualGDBConfigurationGivesItsTargetAndADebugSessionTheNatvisFiles()
	{
		var previous = AppHost.ActionRunner;
		// The action runner is null for the call and restored in finally, so later tests in the
		// AppHost collection get the previous one.
		AppHost.ActionRunner = null;
		try
		{
			var info = LaunchSettingsFactory.CreateProjectInfo(Project(false), true);
			Assert.Equal("Debug", info.ConfigurationNameOverride);
			Assert.Equal("VisualGDB", info.ExplicitPlatformName);
			Assert.Equal("/out/app", info.TargetPath);
			Assert.Equal("/src/all.sln", info.SolutionFile);
			Assert.Equal(new[] { "/src/app.natvis" }, info.AllNatvisFiles);

			// With a makefile configuration the target path and natvis list stay null, while the
			// configuration name still comes through.
			var makefile = LaunchSettingsFactory.CreateProjectInfo(Project(true), false);
			Assert.Equal("Debug", makefile.ConfigurationNameOverride);
			Assert.Null(makefile.TargetPath);
			Assert.Null(makefile.AllNatvisFiles);
		}
		finally
		{
			AppHost.ActionRunner = previous;
		}
	}
}
