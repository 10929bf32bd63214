/*
 * Turns a project's CMake settings into configure and build command lines and gives the host the
 * outputs, directories, property pages and terminal entries that come from them. A
 * CMakeConfiguration from CreateCommandContext is passed to CreateConfigureCommand and
 * CreateBuildCommand, and both run it through ApplyEnvironment to add the toolchain and
 * configuration environment. cmakeSettings is shared state: ResolveDebugTarget writes
 * ExplicitDebugTarget, and GetBuildOutputPath reads it back. androidHelper is fixed at
 * construction; when set, it takes over build steps and adds a property page.
 * GenerateToolchainFile keeps an id file next to the toolchain file and skips regeneration while
 * that id still matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BSPEngine;
using ZalmeZa.Commands;
using ZalmeZa.Building;
using GardaTec.Terminal;
using MeldeTia.Tools;
using VisualGDB.Android;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Common_GUI.WPF.Property_pages;
using VisualGDB.Common_GUI.WPF.Property_pages.Build;
using VisualGDB.Common_GUI.WPF.Property_pages.Embedded;
using VisualGDB.GUI.Portable.PropertyPages;
using VisualGDBProjectHelpers;

internal class EnvironmentService : BuildSubsystemBase, INodeProcessor, IDisposable, IBuildOutputLocator, IDebugTargetResolver, TerminalArtifactProvider
{
	public const string CompileCommandsFileName = "compile_commands.json";
	public const string CcacheExeVariable = "CCACHE_EXE";
	public const string NinjaToolchainMacro = "$(ToolchainNinja)";
	public const string ToolchainFileName = "toolchain.cmake";
	/// <summary>
	/// The id file beside a generated toolchain file holds the toolchain key, plus "|testfw=" and
	/// the test framework id when there is one; matching text lets GenerateToolchainFile skip
	/// rewriting.
	/// </summary>
	public const string IdExtension = ".id";
	public const string BuildExtension = ".build";

	protected CMakeBuildSubsystemSettings cmakeSettings;
	protected ProjectContext4 projectContext;
	protected ISubsystem projectBackend;
	/// <summary>
	/// Set only when the project mode settings carry an Android extension; while non-null it
	/// supplies the build steps, adds the Android page, turns SupportsToolchainRoot off and is what
	/// GetAndroidProvider returns.
	/// </summary>
	private readonly AndroidBuildHelper androidHelper;

	public EnvironmentService(ProjectContext4 context, CMakeBuildSubsystemSettings settings, ISubsystem backend)
	{
		cmakeSettings = settings;
		projectContext = context;
		projectBackend = backend;
		var androidSettings = cmakeSettings.ProjectModeSettings?.AndroidExtension;
		if (androidSettings != null)
			androidHelper = new AndroidBuildHelper(context, androidSettings, backend);
	}

	public bool SupportsBuild => true;

	public string SourceDirectoryMacro
	{
		get
		{
			// An empty or "." relative directory means the sources sit at the root, so "src"
			// yields "$(SourceDir)/src" but "." yields "$(SourceDir)".
			if (string.IsNullOrEmpty(cmakeSettings.RelativeSourceDirectory) || cmakeSettings.RelativeSourceDirectory == ".")
				return "$(SourceDir)";
			return "$(SourceDir)/" + cmakeSettings.RelativeSourceDirectory;
		}
	}

	public CMakeBuildSubsystemSettings Settings => cmakeSettings;

	public bool HasNoEffectiveExtension => cmakeSettings.ProjectModeSettings?.EffectiveExtension == null;

	public ToolchainKey ToolchainKey => cmakeSettings.ToolchainID;

	public CommandLineAction CreateConfigureCommand(PathSegments project, CMakeConfiguration configuration, bool adjustForProject = false, CMakePresetSummary preset = null, ConfigureArgumentHooks hooks = default(ConfigureArgumentHooks))
	{
		// The template is cloned so the working directory, arguments and environment set below
		// never alter the stored settings.
		var cmd = cmakeSettings.CMakeCommand.Clone();
		if (preset != null)
		{
			// With a preset, CMake runs from the source directory, which is also the base the
			// preset's build directory is made relative to below.
			cmd.WorkingDirectory = configuration.SourceDirectory;
			if (preset.CanReferenceDirectly || hooks.UsePresetDirectly)
			{
				// A directly referenced preset puts "--preset=Name" ahead of both the leading and
				// trailing hook arguments.
				cmd.AppendArguments("--preset=" + preset.Name);
				hooks.AppendLeadingArguments(cmd);
				hooks.AppendTrailingArguments(cmd);
			}
			else
			{
				// Otherwise the preset must name a build directory; it is passed as a path
				// relative to the source directory, e.g. source "/p" and build "/p/out/dbg" give
				// "out/dbg".
				string buildDir = preset.TargetBuildPresetDirectory ?? throw new ReviewPresetsException("The " + preset.Name + " preset does not specify a build directory");
				string relativeBuildDir = PathUtil2.MakeRelative(configuration.SourceDirectory, buildDir, true);
				hooks.AppendLeadingArguments(cmd);
				cmd.AppendArguments(relativeBuildDir);
				hooks.AppendTrailingArguments(cmd);
			}
		}
		else
		{
			cmd.WorkingDirectory = GetBuildDirectory(project);
			hooks.AppendLeadingArguments(cmd);
			// Without a preset, the configuration's own arguments come between the leading and the
			// trailing hook arguments.
			cmd.AppendArguments(configuration.ConfigureArguments);
			hooks.AppendTrailingArguments(cmd);
		}

		// The environment is added after the arguments; with adjustForProject, macros such as
		// $(BuildDir) are expanded against the project's build environment, otherwise the caller
		// receives them unexpanded.
		ApplyEnvironment(project, cmd, configuration);
		if (adjustForProject)
			cmd = cmd.ExpandVariables(project.BuildEnv, true);
		return cmd;
	}

	public void ApplyEnvironment(PathSegments project, CommandLineAction cmd, CMakeConfiguration configuration)
	{
		var toolchain = project?.Toolchain;
		if (toolchain != null)
		{
			if (!project.IsRemoteSSHConnection && toolchain.Host == PathMode2.Native)
				cmd.Environment = ModifiedEnvirionment.Merge(new ModifiedEnvirionment(new string[] { "PATH", string.Format("{0}\\bin;{0}\\usr\\bin;%PATH%", toolchain.NormalizedRoot) }), cmd.Environment, true);

			cmd.Environment = ModifiedEnvirionment.Merge(toolchain.GetFullEnvironment(), cmd.Environment, true);
			// TOOLCHAIN_ROOT is stripped after the toolchain environment is merged in; when
			// Records is null there is nothing to remove.
			if (configuration.OmitToolchainRoot)
				cmd.Environment.Records?.RemoveAll(rec => rec.VariableName == "TOOLCHAIN_ROOT");
		}

		if (configuration.EnvironmentVariables != null)
		{
			var extraEnvironment = new ModifiedEnvirionment
			{
				Records = configuration.EnvironmentVariables.Select(v => new ModifiedEnvirionment.Record(v.VariableName, v.Value)).ToList()
			};
			// The configuration's own variables are merged last, with the command's environment as
			// the first argument rather than the second as in the toolchain merges above.
			cmd.Environment = ModifiedEnvirionment.Merge(cmd.Environment, extraEnvironment, Platform2.IsPrimaryPlatform);
		}
	}

	public void Dispose()
	{
	}

	/// <summary>
	/// An explicit output name in the script wins; otherwise the name follows the target kind:
	/// shared "foo" gives libfoo.so or libfoo.dll, an add_executable target (any letter case) gives
	/// foo or foo.exe, and any other target gives libfoo.a. An unknown target yields "".
	/// </summary>
	public static string ResolveBuildOutputName(string cmakeListsFile, string targetName, bool isLinux)
	{
		using (var reader = new CMakeScriptReader(cmakeListsFile, null))
		{
			if (!string.IsNullOrEmpty(reader.ExplicitOutputName))
				return reader.ExplicitOutputName;

			string name = "";
			var target = reader.FindTarget(targetName);
			if (target != null)
			{
				name = target.Name;
				if (target.IsSharedLibrary)
					name = "lib" + name + (isLinux ? ".so" : ".dll");
				else if (StringComparer.InvariantCultureIgnoreCase.Compare(target.Command.Name, "add_executable") == 0)
					name += isLinux ? "" : ".exe";
				else
					name = "lib" + name + ".a";
			}
			return name;
		}
	}

	/// <summary>
	/// Checked in order: IDE CMake info, an Android debug setup, a stored ExplicitDebugTarget, then
	/// the main target in CMakeLists.txt; an empty result is what makes ResolveDebugTarget ask the
	/// user.
	/// </summary>
	public string GetBuildOutputPath(ISubsystem subsystem, BuildEnvironment env, SourceDirMapping mapping, IDELevelProjectInfoForBuilding ideInfo)
	{
		if (ideInfo?.CMakeInfo != null)
			return "$(SelectedCMakeTarget)";

		if (projectContext.ProjectSettings.Debug is AndroidDebugSubsystemSettings)
			return "main.apk";

		if (cmakeSettings.ExplicitDebugTarget != null)
			return cmakeSettings.ExplicitDebugTarget;

		string cmakeListsFile = Path.Combine(Path.Combine(env.ExpandVariables("$(LocalSourceDir)"), cmakeSettings.RelativeSourceDirectory), "CMakeLists.txt");
		// The Linux naming rules apply only when the backend is a LinuxProjectSubsystem.
		string name = ResolveBuildOutputName(cmakeListsFile, cmakeSettings.MainCMakeTarget, projectBackend is LinuxProjectSubsystem);
		if (string.IsNullOrEmpty(name))
			return "";
		else
			return string.Format("$(BuildDir)/{0}/{1}", cmakeSettings.BinaryDirectory, name);
	}

	public IBuildSubsystemSupport CreateBuildSteps(PathSegments project)
	{
		if (androidHelper != null)
			return androidHelper.CreateCommandBuilder(project);
		return new CMakeBuildSubsystemSupport(project, cmakeSettings, this, projectBackend is LinuxProjectSubsystem);
	}

	public BuildSettingsProvider CreateRunner(PathSegments project, ITemplateProvider templates, object overrides)
	{
		// Overrides of any type other than CMakeOverrides reach the subsystem as null because of
		// the "as" cast.
		return new CMakeBuildSubsystem(project, cmakeSettings, templates, this, overrides as CMakeOverrides);
	}

	public void ResolveDebugTarget(BuildEnvironment env, SourceDirMapping mapping, IDELevelProjectInfoForBuilding ideInfo, ref string selectedFile, out bool shouldRetry)
	{
		if (string.IsNullOrEmpty(GetBuildOutputPath(projectBackend, env, mapping, ideInfo)))
		{
			string cfgDir = env.ExpandVariables("$(BuildDir)");
			ChooserForm f = new ChooserForm(env.FormatTitle(projectBackend.TargetPlatform), selectedFile != null, null, cfgDir);
			if (selectedFile != null)
				f.SelectedFile = selectedFile;

			// Closing the chooser without OK aborts the whole operation by throwing
			// OperationCanceledException.
			if (f.ShowDialog() != System.Windows.Forms.DialogResult.OK)
				throw new OperationCanceledException();

			string config = projectContext.ProjectSettings.ConfigurationName;

			selectedFile = f.SelectedFile;

			// The chosen folder is stored relative to $(BuildDir), with backslashes turned into
			// forward slashes.
			string relPath = "$(BuildDir)\\" + NativePath.GetRelativePath2(cfgDir, f.CurrentDir, false);
			relPath = relPath.Replace('\\', '/');
			// When the first folder under $(BuildDir) equals the configuration name, it becomes
			// $(ConfigurationName) so the target follows the active configuration. For "Debug",
			// "$(BuildDir)/Debug/bin" has slashes at 11 and 17 (11 + 5 + 1) and becomes
			// "$(BuildDir)/$(ConfigurationName)/bin". A folder with no second slash is left as is.
			if (!string.IsNullOrEmpty(config))
			{
				int firstslash = relPath.IndexOfAny(new char[] { '/', '\\' });
				if (firstslash != -1)
				{
					int secondslash = relPath.IndexOfAny(new char[] { '/', '\\' }, firstslash + 1);
					if (secondslash == firstslash + config.Length + 1 && relPath.Substring(firstslash + 1, secondslash - firstslash - 1) == config)
						relPath = relPath.Substring(0, firstslash + 1) + "$(ConfigurationName)" + relPath.Substring(secondslash);
				}
			}
			cmakeSettings.ExplicitDebugTarget = relPath;
			// The chosen path is stored as ExplicitDebugTarget, so the caller's retry finds it
			// through GetBuildOutputPath and does not show the dialog again.
			shouldRetry = true;
			return;
		}
		shouldRetry = false;
	}

	public void RegisterBuildDirectories(BuildDirectoryRegistry registry)
	{
		// In the Build category, a CMakeParserFactory translator gets no directory at all, while
		// other translators get the binary directory; every other category gets plain $(BuildDir).
		if (registry.Category == PathCategories.Build)
		{
			if (registry.Translator is CMakeParserFactory)
				return;
			registry.Add("$(BuildDir)/" + cmakeSettings.BinaryDirectory, false);
			return;
		}
		registry.Add("$(BuildDir)", false);
	}

	public void AddBuildSteps(BuildStepInfo steps, PathSegments project)
	{
		// Only Ninja projects get a configure pre-build step; it uses an expanded command with no
		// preset and default hooks. The CMake message parser is added in every case.
		if (cmakeSettings.IsNinja)
			steps.AddPreBuildStep(new ConfigureBuildStep(steps.Context, CreateConfigureCommand(project, CreateCommandContext(project, ReportOptions.None), true, null, default(ConfigureArgumentHooks))));
		steps.AddParser(new CMakeParserFactory(VisualGDB.Backend.RegularExpressionCollection.Instance.BuildMessages));
	}

	public void Process(PropertyPageList cats)
	{
		if (cmakeSettings.ProjectModeSettings?.ESPIDFExtension != null)
			cats.Add(new ESPIDFProjectPropertyPage.Stub());

		cats.Add(new CMakeBuildPropertyPage.Stub());
		cats.Add(new GridBasedPropertyPage.Stub());
		if (androidHelper != null)
			cats.Add(new AndroidPropertyPage.Stub());

		// The test framework page needs the Custom edition, a project that is not embedded, and a
		// subsystem the page supports.
		if (EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false) && !(projectBackend is EmbeddedProject) && !TestFrameworkPropertyPage.IsUnsupportedProjectSubsystem(projectBackend))
			cats.Add(new TestFrameworkPropertyPage.Stub());
	}

	public string GetCMakeListsPath(PathSegments project)
	{
		// A project reached directly over SSH has no local source directory, so it cannot be
		// resolved here.
		if (project.LocalSourceDirectory == null)
			throw new Exception("This operation is not supported for projects accessed directly via SSH.");
		return Path.Combine(Path.Combine(project.LocalSourceDirectory, cmakeSettings.RelativeSourceDirectory), "CMakeLists.txt");
	}

	public string GetCompileCommandsPath(PathSegments project)
	{
		// Returns null when export is off; an SSH-direct project reads its copy from the project
		// directory, and other projects use the expanded path under the binary directory.
		if (!cmakeSettings.ExportCompileCommands)
			return null;
		if (project.IsRemoteSSHConnection)
			return Path.Combine(project.ProjectDirectory, CompileCommandsFileName);
		return project.BuildEnv.ExpandVariables("$(BuildDir)/" + cmakeSettings.BinaryDirectory + "/compile_commands.json");
	}

	internal string GetBuildDirectory(PathSegments project)
	{
		// Trailing separators are trimmed from the expanded $(BuildDir) before the expanded
		// BinaryDirectory is resolved against it.
		return PathUtil.MakeAbsolute(project.BuildEnv.ExpandVariables("$(BuildDir)").TrimEnd('/', '\\'), project.BuildEnv.ExpandVariables(cmakeSettings.BinaryDirectory), PathSemanticsFlags.Default);
	}

	/// <summary>
	/// Where the project's CMake sources are on this computer: the root that the generated
	/// toolchain file of a GCC project goes under and that the binary directory is made relative
	/// to (the project directory for a project reached directly over SSH, where the local copies
	/// are kept).
	/// </summary>
	public string GetLocalRootDirectory(PathSegments project)
	{
		return project.LocalSourceDirectory ?? project.ProjectDirectory;
	}

	/// <summary>
	/// TOOLCHAIN_ROOT is passed to CMake for the program's own toolchain file (whose paths can be
	/// under it); a toolchain file of the user's or the Android NDK's does not read it, and CMake
	/// would warn that it went unused.
	/// </summary>
	public bool SupportsToolchainRoot => string.IsNullOrEmpty(cmakeSettings.ExistingToolchainFile) && androidHelper == null;

	/// <summary>
	/// A project built by a GCC toolchain (not one of the vendor compilers that a Keil or IAR
	/// toolchain brings): its generated toolchain file is written under the local root.
	/// </summary>
	public static bool IsGCCProject(PathSegments project)
	{
		return project.Toolchain != null && project.Toolchain.Subtype == ToolchainSubtype.GCC;
	}

	/// <summary>
	/// Writes the generated toolchain file at the path a configure run gives to CMake, with what it
	/// takes from the toolchain and the BSP, even when its id says that the file there is up to date
	/// (the configure may run in a fresh directory); with report, says so in the build output.
	/// </summary>
	public void ForceCopyBSPFiles(PathSegments project, string toolchainFile, bool report)
	{
		if (report)
			project.ReportLine("Updating " + toolchainFile + "...", OutputLineType.Info);
		// Deleting the id file next to toolchainFile keeps the id check in GenerateToolchainFile
		// from matching, so the file is written again.
		Cleaner.DeleteFileIfExists(Path.ChangeExtension(toolchainFile, IdExtension));
		GenerateToolchainFile(project, toolchainFile, false);
	}

	public CMakeConfiguration CreateCommandContext(PathSegments project, ReportOptions options)
	{
		return new CMakeConfigurationBuilder(project, options, cmakeSettings, this).BuildCMakeConfiguration();
	}

	public void GenerateToolchainFile(PathSegments project, string toolchainFile, bool forceUpload)
	{
		string localFile = toolchainFile;
		// Over SSH the file is generated in the project directory and then uploaded to
		// toolchainFile.
		if (project.IsRemoteSSHConnection)
			localFile = Path.Combine(project.ProjectDirectory, ToolchainFileName);

		ToolchainKey key = project.ToolchainID;
		string id = key.ToString();
		TestFrameworkSettings testFramework = null;
		// Any exception while reading the test framework is swallowed, so the id may hold the
		// toolchain key alone.
		try
		{
			if (!project.SkipTestFramework)
				testFramework = project.TestFramework;
			if (testFramework != null && testFramework.Definition?.ID != null)
				id = id + "|testfw=" + testFramework.Definition.ID;
		}
		catch
		{
		}

		string idFile = Path.ChangeExtension(localFile, IdExtension);
		// A Keil-synthesized toolchain is prepared before the up-to-date check, so this step runs
		// even when nothing is rewritten.
		if (BspManager.IsKeilSynthesized(project.Toolchain))
			KeilToolchainHelper.Prepare(project);

		// The file is skipped when it exists and its id matches, unless it is an SSH project and
		// forceUpload is set.
		if (File.Exists(localFile) && !(project.IsRemoteSSHConnection && forceUpload) && File.Exists(idFile) && File.ReadAllText(idFile) == id)
			return;

		var managedToolchain = project.Toolchain?.Identity as ManagedToolchain;
		if (managedToolchain == null)
		{
			// A non-managed toolchain only gets an error line in the output; nothing is written
			// and no exception is thrown.
			project.ReportLine("Cannot generate a toolchain definition file for a non-managed toolchain.", OutputLineType.Error);
			return;
		}

		RemoteHostSettings remoteHost = project.BuildHost;
		TransportType transport = remoteHost == null ? default(TransportType) : remoteHost.Transport;
		CMakeConfigurationFactory.WriteToolchainFile(localFile, managedToolchain, project.ToolchainType, transport, cmakeSettings.CMakeSystemName, project.SkipTestFramework, testFramework);
		// The id is written only after the toolchain file has been written.
		File.WriteAllText(idFile, id);

		// Uploads happen only when the remote text differs; a null or true permission uploads, and
		// false skips.
		if (project.IsRemoteSSHConnection && project.BuildRunner.ReadRemoteText(toolchainFile) != File.ReadAllText(localFile))
		{
			bool? upload = project.QueryUploadPermission();
			if (upload != false && !project.BuildRunner.UploadFile(toolchainFile, localFile, null))
			{
				// After a failed upload the parent directory is created and the upload tried once
				// more. A second failure deletes the local copy, so the next run regenerates it,
				// then throws.
				project.BuildRunner.TryCreateDirectory(PathUtil2.ParentDirectory(toolchainFile));
				if (!project.BuildRunner.UploadFile(toolchainFile, localFile, null))
				{
					Cleaner.DeleteFileIfExists(localFile);
					throw new Exception("Failed to upload " + localFile + " to " + toolchainFile);
				}
			}
		}
	}

	public void ExportBuildProperties(BuildEnvironment env)
	{
		// Exposes the binary directory under $(BuildDir) as the CMakeConfigurationDir variable.
		env.SetVariableValue("CMakeConfigurationDir", "$(BuildDir)/" + cmakeSettings.BinaryDirectory);
		androidHelper?.ExportBuildProperties(env);
	}

	public ApkLocator GetAndroidProvider()
	{
		return androidHelper;
	}

	public static bool IsSandboxed(PathSegments project)
	{
		return project.IsSandboxed;
	}

	public virtual void AddProjectArtifacts(PathSegments project, List<ProjectLevelSmartTerminalContext.IProjectLevelArtifact> arr)
	{
		CMakeConfiguration configuration = CreateCommandContext(project, ReportOptions.Verbose);
		var configure = CreateConfigureCommand(project, configuration, true, null, default(ConfigureArgumentHooks));
		var cmakeDir = PathUtil2.ParentDirectory(configure.Command);
		// These are the same records the configure command holds, so the PATH change below also
		// shows in the "Configure project" entry; a null environment yields a new empty list.
		var buildEnv = configure.Environment?.Records ?? new List<ModifiedEnvirionment.Record>();

		foreach (var rec in buildEnv)
			if (rec.VariableName == "PATH")
			{
				// CMake's own folder is appended to PATH, using ";" when the project has no valid
				// build host and ":" when it has one.
				if (!RemoteHostSettings.IsValid(project.BuildHost))
					rec.Value = rec.Value + ";" + cmakeDir;
				else
					rec.Value = rec.Value + ":" + cmakeDir;
			}

		arr.Add(new ProjectLevelSmartTerminalContext.NamedEnvironmentWithIcon
		{
			Name = "Build env",
			Icon = ProjectLevelSmartTerminalContext.BuildArtifactIcon.Build,
			Records = buildEnv,
		});

		arr.Add(new ProjectLevelSmartTerminalContext.NamedCommand
		{
			Name = "Configure project",
			CommandLine = configure.CommandLine,
			Directory = RemotePathHelpers.CreateDocumentPath(project.BuildHost, configure.WorkingDirectory),
			Icon = ProjectLevelSmartTerminalContext.BuildArtifactIcon.Build,
			Environment = configure.Environment
		});

		var build = CreateBuildCommand(project, configuration);
		// CreateBuildCommand returns macros unexpanded, so they are expanded here before the
		// command line is shown.
		build = build.ExpandVariables(project.BuildEnv, true);
		arr.Add(new ProjectLevelSmartTerminalContext.NamedCommand
		{
			Name = "Build project",
			CommandLine = build.CommandLine,
			Directory = RemotePathHelpers.CreateDocumentPath(project.BuildHost, build.WorkingDirectory),
			Icon = ProjectLevelSmartTerminalContext.BuildArtifactIcon.Build,
			Environment = build.Environment
		});
	}

	public CommandLineAction CreateBuildCommand(PathSegments project, CMakeConfiguration configuration)
	{
		var cmd = cmakeSettings.MakeCommandTemplate.Clone();
		// A build directory override from the IDE's CMake info takes precedence over the
		// configuration's build directory.
		cmd.WorkingDirectory = projectContext.IdeInfo?.CMakeInfo?.BuildDirectoryOverride ?? configuration.BuildDirectory;
		ApplyEnvironment(project, cmd, configuration);
		return cmd;
	}

	public class ToolchainBuildInfo
	{
		public CMakeScriptReader.CommonSettings Toolchain;
		public CMakeScriptReader.ConfigFlags Options;
		public CMakeScriptReader.TargetSettings Target;
		public string[] Arguments;
	}
}
