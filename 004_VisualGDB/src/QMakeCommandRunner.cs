using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BSPEngine;
using CppProjectEngine.Reconstructed;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems.Build.QMake;
using VisualGDB.Backend.UserProjectTemplate;

/// <summary>
/// The build settings of one configuration of a QMake project (QMakeBuildSubsystemBase.CreateRunner):
/// the toolchain that the settings name, and the qmake variables (DEFINES, INCLUDEPATH, LIBS and the
/// QMAKE_*FLAGS) of the configuration file that the settings name, relative to the Makefile's
/// directory, which the property pages and the include-directory discovery edit. Edits are kept in
/// the pending state until ApplyState writes them. It also resolves the paths of the project's
/// makefiles.
/// </summary>
internal class QMakeCommandRunner : BuildSettingsProvider, IBuildSettingsProvider, IDisposable
{
	readonly PathSegments _Context;
	readonly QMakeBuildSubsystemSettings _Settings;
	readonly IToolchainResolvedEnvironment _Pending;

	public QMakeCommandRunner(PathSegments context, QMakeBuildSubsystemSettings settings, ITemplateProvider projectSubsystem, QMakeBuildSubsystemBase subsystem, IToolchainResolvedEnvironment pending)
	{
		_Context = context;
		_Settings = settings;
		_Pending = pending;
	}

	/// <summary>
	/// The Makefile of the project: its path relative to the source directory, both with the
	/// build's variables expanded.
	/// </summary>
	public static string ResolvePath(string sourceDirectory, string makefileRelativePath, BuildEnvironment environment)
	{
		return Makefile.CombinePaths(sourceDirectory, makefileRelativePath, environment);
	}

	/// <summary>
	/// A rooted path is kept as it is; a relative one is taken from baseDirectory.
	/// </summary>
	public static string ResolveRelativePath(string baseDirectory, string path)
	{
		if (Path.IsPathRooted(path))
			return path;
		return Path.GetFullPath(Path.Combine(baseDirectory, path));
	}

	string FlagsFilePath
	{
		get
		{
			string makefile = ResolvePath(_Context.GetSubsystem<ISubsystem>(true).MainSourceDirectoryExpression, _Settings.MakeFilePathRelativeToSourceDir, _Context.BuildEnv);
			return ResolveRelativePath(Path.GetDirectoryName(makefile), _Settings.MakeConfigurationName);
		}
	}

	/// <summary>
	/// The flags as the configuration file has them, with the pending ones in their place.
	/// </summary>
	ToolFlagsExtendedLinkerGroups ReadFlags()
	{
		if (_Pending?.Flags != null)
			return _Pending.Flags;
		ToolFlags flags = new Makefile(FlagsFilePath, null).ReadQmakeFlags();
		return new ToolFlagsExtendedLinkerGroups
		{
			PreprocessorMacros = flags.PreprocessorMacros,
			IncludeDirectories = flags.IncludeDirectories,
			AdditionalLibraryDirectories = flags.AdditionalLibraryDirectories,
			AdditionalLibraries = flags.AdditionalLibraries,
			AdditionalLinkerInputs = flags.AdditionalLinkerInputs,
			CFLAGS = flags.CFLAGS,
			CXXFLAGS = flags.CXXFLAGS,
			LDFLAGS = flags.LDFLAGS,
			COMMONFLAGS = flags.COMMONFLAGS,
		};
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
	/// The configuration file is what the code model depends on: a change to it makes the flags
	/// stale.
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
		return new MakeBuildProcess.PendingChanges();
	}

	static MakeBuildProcess.PendingChanges GetPendingChanges(ref object state)
	{
		if (!(state is MakeBuildProcess.PendingChanges))
			state = new MakeBuildProcess.PendingChanges();
		return (MakeBuildProcess.PendingChanges)state;
	}

	/// <summary>
	/// The discovered include directories are added to those of the configuration file; ones it
	/// has already are not added twice.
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
	/// configuration file's.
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
	/// Writes the pending flags to the configuration file as qmake variables, and records the
	/// pending toolchain in the build settings.
	/// </summary>
	public void ApplyState(BuildManager manager, object state)
	{
		var pending = SettingsCaster.Cast<MakeBuildProcess.PendingChanges>(state);
		if (pending.Flags != null)
		{
			var flagsFile = new Makefile(FlagsFilePath, null);
			flagsFile.WriteQmakeFlags(pending.Flags);
			flagsFile.Save();
		}
		if (pending.Toolchain != null)
			_Settings.ToolchainID = pending.Toolchain.Key;
	}

	public void Dispose()
	{
	}
}
