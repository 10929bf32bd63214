using System;
using System.Collections.Generic;
using BSPEngine;
using Dravidor.GUI.Portable.Legacy;
using MeldeTia.Tools;
using VisualGDB.Backend.Subsystems.Project;
using ZalmeZa.Commands;

/// <summary>
/// The subsystem of a Linux project (LinuxProjectSubsystemFactory): built on its build host (this
/// computer when none is set) and run on its deployment host when that is another machine; its
/// project-level state (sysroot, compiler specs, synchronized directories) is WindowsProjectSubsystem.
/// </summary>
internal class LinuxProjectSubsystem : ISubsystem
{
	readonly ProjectContext4 _Context;
	public readonly LinuxProjectSubsystemSettings Settings;

	public LinuxProjectSubsystem(ProjectContext4 context, LinuxProjectSubsystemSettings settings)
	{
		_Context = context;
		Settings = settings;
	}

	public string MainSourceDirectoryExpression => "$(ProjectDir)";

	public ToolchainType TargetPlatform => ToolchainType.Linux;

	public RemoteHostSettings RemoteHostSettings => Settings.BuildHost;

	/// <summary>
	/// The deployment host; null when the program runs where it is built.
	/// </summary>
	public RemoteHostSettings SecondaryRemoteHostSettings => Settings.DeploymentHost;

	/// <summary>
	/// Nothing to prepare here: the build's synchronization steps send the sources to the build host.
	/// </summary>
	public void OnPrepare(TestFrameworkSettings testFramework, VisualGDBProjectHelpers.SourceDirMapping sourceDirMapping)
	{
	}

	public void Process(PropertyPageList pages)
	{
		PropertyPageGuard.AddPages(pages);
	}

	public ITemplateProvider CreateProjectInstance(PathSegments context, object settings)
	{
		return new WindowsProjectSubsystem(context, settings as LinuxProjectSubsystemSettings ?? Settings);
	}

	/// <summary>
	/// Binds the loaded toolchain as the project's Linux toolchain, with selection defaults taken
	/// from the key.
	/// </summary>
	public void ConfigureToolchainTarget(PathSegments context, ProjectConfiguration.ToolchainSelectionHolder holder, ToolchainKey key, LoadedToolchain toolchain)
	{
		holder.CreateController(new ToolchainFilter(ToolchainType.Linux, toolchain), ToolchainSelectionDefaults.FromKey(key));
	}

	public IEnumerable<LaunchConfiguration> GetEmptyItems(PathSegments context)
	{
		return null;
	}

	public IEnumerable<ProjectTarget2> GetEmptyDescriptors(PathSegments context)
	{
		return null;
	}

	/// <summary>
	/// Tests the toolchain on the build host (gcc, g++, gdb and make) and reads the compiler's
	/// built-in specs, as the project's code model and the toolchain checks need them.
	/// </summary>
	internal static CompilerSpecsProvider.ToolchainTestResult TryToDetermineToolchainToolsAndMcuNonCached(ConfigureOptions options)
	{
		var provider = new CompilerSpecsProvider(options.BuildHost, options.Environment, options.Toolchain, options.Flags);
		return CompilerSpecsProvider.RunToolchainTestAction(new ItemizedAction<CompilerSpecsProvider.ToolchainTestResult>(progress =>
		{
			var result = provider.TestToolchain(progress);
			result.RawSpecs = provider.GetRawGccSpecs(options.Language == ProbeLanguage.C ? "c" : "c++");
			progress.ReportTaskCompletion(true);
			return result;
		}), LinuxProgressSteps);
	}

	static readonly string[] LinuxProgressSteps = { "Testing gcc", "Testing g++", "Testing gdb", "Testing make", "Importing specs..." };

	public void Dispose()
	{
	}
}
