/*
 * Supplies build settings for projects that are built by the user's own commands. It reports no
 * managed toolchain, compiler, specs or incremental build, and it ignores build flags and saved
 * settings. CreateState makes a CustomBuildSettings object, which ApplyState later reads to pass
 * its build info to the build manager. The settings given to the constructor are only passed on,
 * wrapped in the template that CreateBuildSettings returns.
 */
using System;
using System.Collections.Generic;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDB.Backend.UserProjectTemplate;

internal class CustomProjectBuildSubsystem : BuildSettingsProvider, IBuildSettingsProvider, IDisposable
{
	private BasicCustomBuildSubsystemSettings _settings;
	private readonly bool _showsFileSelection;

	public CustomProjectBuildSubsystem(BasicCustomBuildSubsystemSettings settings)
	{
		_settings = settings;
	}

	public bool SupportsManagedToolchain => false;

	public ManagedToolchain Toolchain => null;

	/// <summary>
	/// A custom project has no toolchain whose compiler could be asked, so there are no specs.
	/// </summary>
	public CppProjectEngine.Reconstructed.RawGCCSpecs ReadGccSpecs(ITemplateProvider templates) => null;

	public bool SupportsIncrementalBuild => false;

	public bool ShowsFileSelection => _showsFileSelection;

	/// <summary>
	/// Flag values and flags are dropped here, since the user's own commands set the compiler
	/// command lines.
	/// </summary>
	public void AddBuildFlagValues(IEnumerable<string> files, ref object state)
	{
	}

	public void AddBuildFlags(BuildFlagDefinition flag, string value, ref object state)
	{
	}

	/// <summary>
	/// Expects the CustomBuildSettings made by CreateState. Its build info goes to the manager even
	/// when null, and only then is the test framework checked. That check only warns, because the
	/// custom commands decide which sources are built.
	/// </summary>
	public void ApplyState(BuildManager manager, object settings)
	{
		ProjectBuildInfo info = (settings as CustomBuildSettings).BuildInfo;
		manager.SetBuildInfo(info);
		if (info != null && info.TestFrameworkID != null)
			Dialogs2.ShowWarning("Custom projects do not automatically control which files are built. Please ensure that your project actually builds the test framework sources.");
	}

	public object CreateState()
	{
		return new CustomBuildSettings();
	}

	public void Dispose()
	{
	}

	public BuildSettingsTemplate CreateBuildSettings(BuildConfig config, TemplateOptions options) => new CustomBuildSettingsTemplate { OptionalCustomBuildSettings = _settings };

	public BuildState GetDefaultBuildState()
	{
		return default(BuildState);
	}

	public void SaveSettings(string projectFile, string configuration, BuildSubsystemSettingsBase settings)
	{
	}

	public CompilerInfo GetCompilerInfo()
	{
		return null;
	}

	/// <summary>
	/// The user's own commands build a custom project, so there are no flags to take over.
	/// </summary>
	public ConfigurationExport GetToolFlagsInfo() => throw new NotSupportedException("Cannot convert a custom-build configuration: its build flags are not known");

	public void OnBuildCompleted(object sender, BuildEventArgs e, ProjectBuildInfo info)
	{
	}
}
