using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BSPEngine;
using MeldeTia.Tools;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.ExternalProjectSubsystems.Embedded.mbed;
using VisualGDBExtensibility;
using VisualGDBProjectHelpers;
using ZalmeZa.Building;
using ZalmeZa.Commands;
using ZalmeZa.FileFormats;

/// <summary>
/// The build subsystem of an mbed project (MbedBuildSubsystemSettings; made by
/// MbedBuildSubsystemPlugin). The program is built by the mbed command-line tools of the project's
/// Python environment (mbed compile, mbed test) for the mbed target of the configuration, with the
/// project's toolchain, the build profile of mbed OS (debug or release) patched with the project's
/// flag changes, and the shared mbed OS checkout and extra source directories of the settings as
/// further sources. The project (MbedProjectSubsystem) and its code-model query (MbedBuildSystem)
/// open the mbed program of a configuration through it (OpenProject).
/// </summary>
internal class MbedService : BuildSubsystemBase
{
	/// <summary>
	/// The build profile with the project's flag changes, in the build directory; the project
	/// replaces it with a placeholder when the changes do (MbedProjectSubsystem.WritePatchedProfile)
	/// and each command that builds writes it again.
	/// </summary>
	public const string PatchedProfileFileName = "PatchedProfile.json";

	/// <summary>
	/// The toolchain section of the mbed profiles that the project's flag changes apply to.
	/// </summary>
	const string ProfileToolchain = "GCC_ARM";

	readonly ProjectContext4 _Context;
	readonly MbedBuildSubsystemSettings _Settings;
	readonly ISubsystem _ProjectSubsystem;

	public MbedService(ProjectContext4 context, MbedBuildSubsystemSettings settings, ISubsystem projectSubsystem)
	{
		_Context = context;
		_Settings = settings;
		_ProjectSubsystem = projectSubsystem;
	}

	public ToolchainKey ToolchainKey => _Settings.ToolchainID;

	/// <summary>
	/// The build settings of the context's configuration (those of the subsystem when the context
	/// has none) and the configuration's part of them (its mbed target).
	/// </summary>
	public MbedBuildSubsystemSettings GetSettings(PathSegments context, out MbedBuildSubsystemSettingsExtension extension)
	{
		var settings = (context.Configuration.Build as MbedBuildSubsystemSettings) ?? _Settings;
		extension = settings.Extension as MbedBuildSubsystemSettingsExtension;
		return settings;
	}

	/// <summary>
	/// The mbed program of a configuration: its folder (the project's source directory, else the
	/// project directory), the mbed OS checkout it builds with, its mbed target and the frameworks it
	/// references. With throwIfInvalid, a configuration without an mbed target is an error.
	/// </summary>
	public MbedProjectHandle OpenProject(PathSegments context, bool throwIfInvalid)
	{
		var settings = GetSettings(context, out var extension);
		if (string.IsNullOrEmpty(extension?.MCUName) && throwIfInvalid)
			throw new Exception("The project configuration does not specify an mbed target");

		var projectSettings = context.Configuration.Project as MbedProjectSubsystemSettings;
		return new MbedProjectHandle(context, settings, extension?.MCUName, GetProgramDirectory(context), projectSettings?.ReferencedFrameworks);
	}

	/// <summary>
	/// The project's source directory, else the project directory.
	/// </summary>
	static string GetProgramDirectory(ProjectContext4 context)
	{
		var projectSettings = context.Configuration.Project as MbedProjectSubsystemSettings;
		return PackagePaths.Expand(projectSettings?.SourceDirectory, context.ProjectDirectory) ?? context.ProjectDirectory;
	}

	/// <summary>
	/// How mbed finds the compiler of a toolchain: the toolchain's kind and the folder of its C
	/// compiler.
	/// </summary>
	public static CommandEnvironment CreateCommandEnvironment(ToolchainInfo toolchain)
	{
		if (toolchain == null)
			throw new Exception("The mbed project has no toolchain");
		string gcc = toolchain.GetToolPath(VisualGDB.Backend.NewToolchainEngine.KnownToolchainTool.GCC);
		return new CommandEnvironment(toolchain.Subtype, Path.GetDirectoryName(gcc));
	}

	/// <summary>
	/// The IDE's target path when it names one; else the program that mbed names after the
	/// program folder, in the build directory.
	/// </summary>
	public string GetBuildOutputPath(ISubsystem subsystem, BuildEnvironment environment, SourceDirMapping mapping, IDELevelProjectInfoForBuilding ideInfo)
	{
		if (!string.IsNullOrEmpty(ideInfo?.TargetPath))
			return ideInfo.TargetPath;
		string programDirectory = GetProgramDirectory(_Context);
		return BuildDirectoryTemplate + "/" + Path.GetFileName(programDirectory.TrimEnd('\\', '/')) + ".elf";
	}

	public void ResolveDebugTarget(BuildEnvironment environment, SourceDirMapping mapping, IDELevelProjectInfoForBuilding ideInfo, ref string outputPath, out bool retry)
	{
		retry = false;
	}

	public bool SupportsBuild => true;

	public IBuildSubsystemSupport CreateBuildSteps(PathSegments context) => new MbedBuild(context, this);

	/// <summary>
	/// The mbed settings are edited on the project's own pages, so there is no runner.
	/// </summary>
	public BuildSettingsProvider CreateRunner(PathSegments context, ITemplateProvider projectSubsystem, object settings) => null;

	/// <summary>
	/// Each platform and configuration builds into its own folder, as mbed's own BUILD folder
	/// keeps one per target and profile.
	/// </summary>
	const string BuildDirectoryTemplate = "$(ProjectDir)/BUILD/$(PlatformName)/$(ConfigurationName)";

	public void RegisterBuildDirectories(BuildDirectoryRegistry registry)
	{
		registry.Add(BuildDirectoryTemplate, false);
	}

	public void AddBuildSteps(BuildStepInfo steps, PathSegments project) { }

	public void Process(PropertyPageList pages)
	{
	}

	public void Dispose()
	{
	}

	/// <summary>
	/// The toolchain kind and compiler folder that an mbed command builds with (mbed's -t switch
	/// and the MBED_&lt;toolchain&gt;_PATH variable that points mbed at the compiler; the command
	/// dumper gives its own folder here, so that it sees each compiler call).
	/// </summary>
	public class CommandEnvironment
	{
		public readonly ToolchainSubtype Subtype;
		public readonly string CompilerDirectory;

		public CommandEnvironment(ToolchainSubtype subtype, string compilerDirectory)
		{
			Subtype = subtype;
			CompilerDirectory = compilerDirectory;
		}

		/// <summary>
		/// mbed's name of the toolchain kind.
		/// </summary>
		public string ToolchainName
		{
			get
			{
				switch (Subtype)
				{
					case ToolchainSubtype.GCC:
						return "GCC_ARM";
					case ToolchainSubtype.ARMCC:
						return "ARMC5";
					case ToolchainSubtype.ARMClang:
						return "ARMC6";
					case ToolchainSubtype.IAR:
						return "IAR";
					default:
						throw new Exception("mbed cannot build with toolchains of type " + Subtype);
				}
			}
		}

		public ModifiedEnvirionment CreateEnvironment()
		{
			var environment = new ModifiedEnvirionment();
			if (!string.IsNullOrEmpty(CompilerDirectory))
				environment.Set("MBED_" + ToolchainName + "_PATH", CompilerDirectory);
			return environment;
		}
	}

	/// <summary>
	/// One mbed program as a configuration builds it.
	/// </summary>
	public class MbedProjectHandle
	{
		readonly PathSegments _Context;
		readonly MbedBuildSubsystemSettings _Settings;

		/// <summary>
		/// The mbed target (MCU) that the configuration builds for, as mbed names it.
		/// </summary>
		public readonly string TargetName;

		/// <summary>
		/// The project directory (the paths of the program's code model are relative to it).
		/// </summary>
		public readonly string BaseDirectory;

		/// <summary>
		/// The folder of the mbed program (where mbed runs, and where custom_targets.json and the
		/// .mbed settings file are).
		/// </summary>
		public readonly string ProjectDirectory;

		/// <summary>
		/// The shared mbed OS checkout of the settings, built as a library of the program; null
		/// when the program has its own mbed-os folder.
		/// </summary>
		public readonly string LibraryPath;

		/// <summary>
		/// The mbed OS checkout that the program builds with.
		/// </summary>
		public readonly string MbedOSDirectory;

		/// <summary>
		/// The frameworks that the project references (null: none).
		/// </summary>
		public readonly ConfiguredFrameworkSet ExternalFrameworks;

		public MbedProjectHandle(PathSegments context, MbedBuildSubsystemSettings settings, string targetName, string projectDirectory, ConfiguredFrameworkSet externalFrameworks)
		{
			_Context = context;
			_Settings = settings;
			TargetName = targetName;
			BaseDirectory = context.ProjectDirectory;
			ProjectDirectory = projectDirectory;
			LibraryPath = PackagePaths.Expand(settings.SharedCheckout, context.ProjectDirectory);
			MbedOSDirectory = LibraryPath ?? Path.Combine(projectDirectory, "mbed-os");
			ExternalFrameworks = externalFrameworks;
		}

		bool IsDebug
		{
			get
			{
				var info = (_Context as ProjectContext4)?.IdeInfo?.ProjectSpecificInfo as MbedProjectIDEInfo;
				if (info != null)
					return info.IsDebugConfiguration;
				return (_Context as ProjectContext4)?.Configuration.ConfigurationName?.StartsWith("Debug", StringComparison.InvariantCultureIgnoreCase) ?? true;
			}
		}

		/// <summary>
		/// The mbed command that builds the program into buildDirectory: mbed compile, or for a test
		/// context mbed test listing the tests (ListTests) or building (and running) the selected
		/// ones. The program's sources are the program folder, the shared checkout and the extra
		/// source directories of the settings; a build uses the profile patched with the project's
		/// flag changes. verbose adds mbed's -v.
		/// </summary>
		public CommandLineAction CreateCommand(string buildDirectory, CommandEnvironment environment, MbedUnitTestBuildContext testContext, bool verbose)
		{
			var arguments = new List<string>();
			if (testContext == null)
				arguments.Add("compile");
			else
			{
				arguments.Add("test");
				switch (testContext.Mode)
				{
					case MbedUnitTestBuildContext.UnitTestMode.ListTests:
						arguments.Add("--compile-list");
						break;
					case MbedUnitTestBuildContext.UnitTestMode.Run:
						arguments.Add("--compile");
						arguments.Add("--run");
						break;
					default:
						arguments.Add("--compile");
						break;
				}
			}

			arguments.Add("-m " + TargetName);
			arguments.Add("-t " + environment.ToolchainName);
			if (testContext?.Mode != MbedUnitTestBuildContext.UnitTestMode.ListTests)
			{
				arguments.Add("--profile \"" + WritePatchedProfile() + "\"");
				arguments.Add("--build \"" + buildDirectory + "\"");
			}

			arguments.Add("--source .");
			foreach (string dir in new[] { LibraryPath }.Concat(_Settings.ExtraSourceDirectories.EnsureNotNull().Select(d => _Context.BuildEnv.ExpandVariables(d))).WhereNotNull())
				arguments.Add("--source \"" + Path.GetFullPath(Path.Combine(ProjectDirectory, dir)) + "\"");

			var selectedTests = testContext?.SelectedTestCases.EnsureNotNull().Select(t => t.Name).WhereNotNull().ToArray();
			if (selectedTests != null && selectedTests.Length > 0 && testContext.Mode != MbedUnitTestBuildContext.UnitTestMode.ListTests)
				arguments.Add("-n " + string.Join(",", selectedTests));
			if (verbose)
				arguments.Add("-v");

			var python = PythonLocator.Instance.EnsurePython(new MbedPythonClient(_Settings, ProjectDirectory));
			return new CommandLineAction
			{
				Command = Path.Combine(python.RootPath, @"Scripts\mbed.exe"),
				Arguments = string.Join(" ", arguments),
				WorkingDirectory = ProjectDirectory,
				Environment = environment.CreateEnvironment(),
			};
		}

		/// <summary>
		/// Writes the build profile of mbed OS for the configuration (tools/profiles/debug.json or
		/// release.json) with the project's flag changes applied to its GCC_ARM flags (the removed
		/// flags taken out, the added ones appended once) into the build directory; gives its path.
		/// </summary>
		string WritePatchedProfile()
		{
			string baseProfile = Path.Combine(MbedOSDirectory, "tools", "profiles", IsDebug ? "debug.json" : "release.json");
			var profile = JsonReader.ParseDocument(File.ReadAllText(baseProfile)) as JSONObject.Dictionary ?? throw new Exception("Failed to parse " + baseProfile);
			var delta = _Settings.BuildFlags;
			if (delta != null && profile.TryLookupValue(ProfileToolchain) is JSONObject.Dictionary flags)
			{
				for (var type = MbedFlagsType.First; type <= MbedFlagsType.Last; type++)
				{
					var list = ((flags.TryLookupValue(type.ToString()) as JSONObject.List)?.Contents).EnsureNotNull().OfType<JSONObject.String>().Select(s => s.Value).ToList();
					var removed = delta.RemovedFlags?.Get(type).EnsureNotNull();
					list.RemoveAll(f => removed.Contains(f));
					foreach (var flag in delta.AddedFlags?.Get(type).EnsureNotNull())
						if (!list.Contains(flag))
							list.Add(flag);
					flags.Contents[type.ToString()] = new JSONObject.List(list.Select(f => (JSONObject)new JSONObject.String { Value = f }));
				}
			}

			string buildDirectory = _Context.BuildDirectory ?? throw new Exception("The mbed project has no build directory");
			Directory.CreateDirectory(buildDirectory);
			string path = Path.Combine(buildDirectory, PatchedProfileFileName);
			File.WriteAllText(path, profile.Format(JSONObject.FormatFlags.None));
			return path;
		}
	}

	/// <summary>
	/// Builds the program with mbed compile (mbed test for a test build of the IDE's test
	/// context) into the configuration's build directory; cleaning deletes that directory.
	/// </summary>
	class MbedBuild : ProjectBuildBase2
	{
		readonly PathSegments _Context;
		readonly MbedService _Service;

		public MbedBuild(PathSegments context, MbedService service)
		{
			_Context = context;
			_Service = service;
		}

		string BuildDirectory => _Context.BuildDirectory ?? throw new Exception("The mbed project has no build directory");

		public override bool BuildProject(bool rebuild, EventWaitHandle cancelEvent)
		{
			if (rebuild && !CleanProject(cancelEvent))
				return false;

			Directory.CreateDirectory(BuildDirectory);
			var testContext = ((_Context as ProjectContext4)?.IdeInfo?.ProjectSpecificInfo as MbedProjectIDEInfo)?.TestBuildContext;
			var command = _Service.OpenProject(_Context, true).CreateCommand(BuildDirectory, CreateCommandEnvironment(_Context.Toolchain), testContext, false);
			return _Context.RunCommandAndWait(command, BuildMessages2.Normal, CommandFlags.None, true);
		}

		public override bool CleanProject(EventWaitHandle cancelEvent) => DeleteBuildDirectory(_Context, BuildDirectory);
	}
}
