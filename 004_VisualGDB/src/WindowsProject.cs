using System;
using System.Collections.Generic;
using BSPEngine;
using VisualGDB.Backend.Subsystems.Project;
using ZalmeZa.Commands;
using VisualGDB.Backend.NewToolchainEngine;

/// <summary>
/// The subsystem of a project built and run on this Windows machine (WindowsSubsystemFactory): no
/// remote hosts, and the sources in the project directory.
/// </summary>
internal class WindowsProject : ISubsystem
{
	public WindowsProject(ProjectContext4 context, VisualGDB.Backend.Subsystems.ProjectSubsystemSettingsBase settings)
	{
	}

	public string MainSourceDirectoryExpression => "$(ProjectDir)";

	public ToolchainType TargetPlatform => ToolchainType.Windows;

	public RemoteHostSettings RemoteHostSettings => null;

	public RemoteHostSettings SecondaryRemoteHostSettings => null;

	/// <summary>
	/// Nothing to prepare: the sources stay where they are.
	/// </summary>
	public void OnPrepare(TestFrameworkSettings testFramework, VisualGDBProjectHelpers.SourceDirMapping sourceDirMapping)
	{
	}

	public void Process(PropertyPageList pages)
	{
		PropertyPageGuard.AddPages(pages);
	}

	/// <summary>
	/// None: a Windows project has no project-level state to export or edit (ProjectConfiguration
	/// treats a null project instance as such).
	/// </summary>
	public ITemplateProvider CreateProjectInstance(PathSegments context, object settings)
	{
		return null;
	}

	/// <summary>
	/// Binds the loaded toolchain as the project's Windows toolchain, with selection defaults taken
	/// from the key.
	/// </summary>
	public void ConfigureToolchainTarget(PathSegments context, ProjectConfiguration.ToolchainSelectionHolder holder, ToolchainKey key, LoadedToolchain toolchain)
	{
		holder.CreateController(new ToolchainFilter(ToolchainType.Windows, toolchain), ToolchainSelectionDefaults.FromKey(key));
	}

	public IEnumerable<LaunchConfiguration> GetEmptyItems(PathSegments context)
	{
		return null;
	}

	public IEnumerable<ProjectTarget2> GetEmptyDescriptors(PathSegments context)
	{
		return null;
	}

	static readonly Dictionary<string, CompilerSpecsProvider.ToolchainTestResult> _TestedToolchains = new Dictionary<string, CompilerSpecsProvider.ToolchainTestResult>();

	/// <summary>
	/// The toolchain test of a toolchain of this computer (as LinuxProjectSubsystem runs it on its
	/// build host) with the compiler's specs, run once for each compiler, flags and language: a
	/// test that gave specs is kept and returned again; one that gave none runs again next time.
	/// </summary>
	internal static CompilerSpecsProvider.ToolchainTestResult ParseAndCacheToolchainToolsAndMCU(ConfigureOptions options)
	{
		string key = options.Toolchain?.GetToolPath(KnownToolchainTool.GCC, false) + "|" + options.Flags?.GetEffectiveCXXFLAGS(true) + "|" + options.Language;
		lock (_TestedToolchains)
		{
			if (_TestedToolchains.TryGetValue(key, out var cached))
				return cached;
		}

		var result = LinuxProjectSubsystem.TryToDetermineToolchainToolsAndMcuNonCached(options);
		if (result?.RawSpecs != null)
			lock (_TestedToolchains)
				_TestedToolchains[key] = result;
		return result;
	}

	public void Dispose()
	{
	}
}
