using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BSPEngine;
using CppProjectEngine.Reconstructed;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems.Build.Make;
using VisualGDB.Backend.UserProjectTemplate;

/// <summary>
/// The build settings of one configuration of a make project (MakeBuildSubsystem.CreateRunner):
/// the toolchain that the settings name, and the flags of the configuration's flags file beside
/// the Makefile (e.g. debug.mak for Debug), which the property pages and the include-directory
/// discovery edit. Edits are kept in the pending state until ApplyState writes them.
/// </summary>
internal class MakeBuildProcess : BuildSettingsProvider, IBuildSettingsProvider, IDisposable
{
	protected readonly PathSegments _Context;
	readonly MakeBuildSubsystem _Subsystem;
	protected readonly MakeBuildSubsystemSettings _Settings;
	protected readonly IToolchainResolvedEnvironment _Pending;

	public MakeBuildProcess(PathSegments context, MakeBuildSubsystem subsystem, MakeBuildSubsystemSettings settings, IToolchainResolvedEnvironment pending)
	{
		_Context = context;
		_Subsystem = subsystem;
		_Settings = settings;
		_Pending = pending;
	}

	/// <summary>
	/// The flags file of a configuration, beside the Makefile: "Debug" gives "debug.mak".
	/// </summary>
	public static string MakeFlagsMakefilePath(string makefile, string configurationName)
	{
		return Path.Combine(Path.GetDirectoryName(makefile), (configurationName ?? "").ToLower() + ".mak");
	}

	protected virtual string FlagsFilePath
	{
		get
		{
			string makefile = MakeBuildSubsystem.ResolveMakePath(_Context.GetSubsystem<ISubsystem>(true).MainSourceDirectoryExpression, _Settings.MakeFilePathRelativeToSourceDir, _Context.BuildEnv);
			return MakeFlagsMakefilePath(makefile, _Settings.MakeConfigurationName);
		}
	}

	/// <summary>
	/// The flags as the flags file has them, with the pending ones in their place.
	/// </summary>
	protected virtual ToolFlagsExtendedLinkerGroups ReadFlags()
	{
		return _Pending?.Flags ?? new Makefile(FlagsFilePath, null).ReadToolFlags();
	}

	public ManagedToolchain Toolchain => _Pending?.Toolchain ?? _Context.Toolchain?.Identity as ManagedToolchain;

	public bool SupportsManagedToolchain => true;

	/// <summary>
	/// The compiler's include directories and macros, as the project subsystem reads them from the
	/// toolchain with the configuration's flags; null without a toolchain.
	/// </summary>
	public RawGCCSpecs ReadGccSpecs(ITemplateProvider templates)
	{
		ToolchainInfo toolchain = _Context.Toolchain;
		if (toolchain == null || templates == null)
			return null;
		CommandRunner2 runner = _Context.BuildRunner;
		return templates.ReadGccSpecs(new ConfigureOptions(runner, runner, _Context.BuildEnv, toolchain, ReadFlags(), runner == null ? _Context.ProjectDirectory : runner.WorkingDirectory, null, null, null, !_Context.IsRemote));
	}

	public CompilerInfo GetCompilerInfo() => null;

	/// <summary>
	/// The flags file is what the code model depends on: a change to it makes the flags stale.
	/// </summary>
	public BuildState GetDefaultBuildState()
	{
		return BuildState.Create(ReadFlags(), new[] { FlagsFilePath });
	}

	public BuildSettingsTemplate CreateBuildSettings(BuildConfig config, TemplateOptions options)
	{
		return new MakeBuildSettingsTemplate { Flags = ReadFlags(), BuildSettings = _Settings };
	}

	public ConfigurationExport GetToolFlagsInfo()
	{
		return new ConfigurationExport { Flags = ReadFlags() };
	}

	public object CreateState()
	{
		return new PendingChanges();
	}

	static PendingChanges GetPendingChanges(ref object state)
	{
		if (!(state is PendingChanges))
			state = new PendingChanges();
		return (PendingChanges)state;
	}

	/// <summary>
	/// The discovered include directories are added to those of the flags file; ones it has
	/// already are not added twice.
	/// </summary>
	public void AddBuildFlagValues(IEnumerable<string> values, ref object state)
	{
		var pending = GetPendingChanges(ref state);
		var flags = pending.Flags ?? (pending.Flags = ReadFlags());
		var existing = new HashSet<string>(flags.IncludeDirectories ?? new string[0]);
		flags.IncludeDirectories = LoadedBSP.Combine(flags.IncludeDirectories, values.Where(v => existing.Add(v)).ToArray());
	}

	/// <summary>
	/// The linker inputs, library directories and libraries of the definition are added to the
	/// flags file's.
	/// </summary>
	public void AddBuildFlags(BuildFlagDefinition flag, string value, ref object state)
	{
		var pending = GetPendingChanges(ref state);
		var flags = pending.Flags ?? (pending.Flags = ReadFlags());
		flags.AdditionalLinkerInputs = LoadedBSP.Combine(flags.AdditionalLinkerInputs, flag.Linker.Inputs ?? new string[0]);
		flags.AdditionalLibraryDirectories = LoadedBSP.Combine(flags.AdditionalLibraryDirectories, flag.Linker.Directories ?? new string[0]);
		flags.AdditionalLibraries = LoadedBSP.Combine(flags.AdditionalLibraries, flag.Linker.Libraries ?? new string[0]);
	}

	/// <summary>
	/// Writes the pending flags and the tools of the pending toolchain to the flags file, and
	/// records the toolchain in the build settings.
	/// </summary>
	public virtual void ApplyState(BuildManager manager, object state)
	{
		var pending = SettingsCaster.Cast<PendingChanges>(state);
		if (pending.Flags == null && pending.Toolchain == null)
			return;

		var flagsFile = new Makefile(FlagsFilePath, null);
		if (pending.Flags != null)
			flagsFile.WriteExtendedFlags(pending.Flags);
		if (pending.Toolchain != null)
		{
			if (pending.Toolchain.ComputedToolchain != null)
				flagsFile.ApplyToolchain(pending.Toolchain.ComputedToolchain);
			_Settings.ToolchainID = pending.Toolchain.Key;
		}
		flagsFile.Save();
	}

	public void Dispose()
	{
	}

	internal class PendingChanges : IToolchainResolvedEnvironment
	{
		public ManagedToolchain Toolchain { get; set; }

		public ToolFlagsExtendedLinkerGroups Flags { get; set; }
	}
}
