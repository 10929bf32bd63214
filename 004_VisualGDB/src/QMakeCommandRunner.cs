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
internal class QMakeCommandRunner : MakeBuildProcess
{
	public QMakeCommandRunner(PathSegments context, QMakeBuildSubsystemSettings settings, ITemplateProvider projectSubsystem, QMakeBuildSubsystemBase subsystem, IToolchainResolvedEnvironment pending)
		: base(context, null, settings, pending)
	{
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

	protected override string FlagsFilePath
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
	protected override ToolFlagsExtendedLinkerGroups ReadFlags()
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

	/// <summary>
	/// Writes the pending flags to the configuration file as qmake variables, and records the
	/// pending toolchain in the build settings.
	/// </summary>
	public override void ApplyState(BuildManager manager, object state)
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
}
