using BSPEngine;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDBProjectHelpers;
using ZalmeZa.Commands;

/// <summary>
/// The machines that build, run and debug the project, and where its program lies on them, as
/// the project's settings for the active configuration give them.
/// </summary>
internal partial class PathSegments
{
	LinuxProjectSubsystemSettings LinuxProject => Configuration.Project as LinuxProjectSubsystemSettings;

	public bool IsLinuxProject => LinuxProject != null;

	/// <summary>
	/// The machine that builds the project: a Linux project's build host; null when the project is
	/// built on this computer.
	/// </summary>
	public RemoteHostSettings BuildHost => LinuxProject?.BuildHost;

	/// <summary>
	/// The synchronized directories of a Linux project that are uploaded at any of the given
	/// triggers (Debug: before a debug session); none for other projects.
	/// </summary>
	public SynchronizedDirectory[] GetSynchronizedDirectories(DirectorySyncTriggers triggers)
	{
		return (LinuxProject?.SynchronizedDirectories).EnsureNotNull().Where(d => d != null && (d.Triggers & triggers) != 0).ToArray();
	}

	/// <summary>
	/// The machine that the program is deployed to and runs on: a Linux project's deployment host,
	/// or its build host when no other host is set.
	/// </summary>
	public RemoteHostSettings TargetHost => LinuxProject?.DeploymentHost ?? BuildHost;

	/// <summary>
	/// The machine that runs GDB: the host that the debug settings name instead of the target, or
	/// the target otherwise.
	/// </summary>
	public RemoteHostSettings DebugHost
	{
		get
		{
			RemoteHostSettings host = (Configuration.Debug as DirectDebugSubsystemSettingsBase)?.LaunchGDBSettings?.RemoteHostOverride;
			return RemoteHostSettings.IsValid(host) ? host : TargetHost;
		}
	}

	/// <summary>
	/// True when the project is built on another machine.
	/// </summary>
	public bool IsRemote => RemoteHostSettings.IsValid(BuildHost);

	/// <summary>
	/// True when the build host is reached over SSH: its files are not this computer's, and are
	/// copied to and from it.
	/// </summary>
	public bool IsRemoteSSHConnection => IsRemote && BuildHost.Transport == TransportType.SSH;

	/// <summary>
	/// True when the build machine takes Unix paths: a remote host, or this computer when it is not
	/// Windows.
	/// </summary>
	public bool IsUnixHost => IsRemote || !Platform2.IsPrimaryPlatform;

	/// <summary>
	/// True for a file that is a local copy in the build machine's remote source cache
	/// (cacheDirectory, as SourceMappingContext.GetCacheDirectory gives it): code sense reads such a
	/// copy as a header of that machine and leaves it out of the project's own files. Nothing is
	/// left out without a cache directory (a project built on this computer).
	/// </summary>
	public bool IsRemoteSourceCacheFile(string file, string cacheDirectory)
	{
		if (string.IsNullOrEmpty(file) || string.IsNullOrEmpty(cacheDirectory))
			return false;
		string root = cacheDirectory.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
		return Path.GetFullPath(file).StartsWith(root, System.StringComparison.OrdinalIgnoreCase);
	}

	SourceDirMapping _SourceDirMapping;

	/// <summary>
	/// How the directories of this computer map to those of the build machine: the mapping of the
	/// project settings for the active configuration. It is the context's own copy: the
	/// subsystems add the entries they find to it.
	/// </summary>
	public SourceDirMapping CurrentSourceDirMapping => _SourceDirMapping ?? (_SourceDirMapping = Configuration.Project?.CustomSourceDirectories ?? new SourceDirMapping());

	/// <summary>
	/// The program that the build makes ($(TargetPath)), as the build machine sees it: a remote
	/// build's copy is found through the project's source directory mapping. Null when the IDE gave
	/// no target or the mapping has no directory for it.
	/// </summary>
	public string MainOutput
	{
		get
		{
			string path = IdeInfo?.TargetPath;
			if (path == null || !IsRemote)
				return path;
			return CurrentSourceDirMapping.LocalSourcePathToGDBSourcePath(path, BuildEnv, true);
		}
	}

	/// <summary>
	/// The project's directory as the build machine sees it: a remote build's copy is found through
	/// the project's source directory mapping.
	/// </summary>
	public string ProjectSourceDirectory => IsRemote ? CurrentSourceDirMapping.LocalSourcePathToGDBSourcePath(ProjectDirectory, BuildEnv, true) : ProjectDirectory;

	/// <summary>
	/// The directory of the project's sources on this computer (the project file's directory).
	/// </summary>
	public string LocalSourceDirectory => ProjectDirectory;

	/// <summary>
	/// The directory on this computer that the build configures from: for a CMake build, the one
	/// of its top CMakeLists.txt (the build settings' relative source directory under the
	/// sources' directory).
	/// </summary>
	public string SourceDirectory
	{
		get
		{
			string relative = (Configuration.Build as VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings)?.RelativeSourceDirectory;
			if (string.IsNullOrEmpty(relative) || relative == "." || LocalSourceDirectory == null)
				return LocalSourceDirectory;
			return Path.GetFullPath(Path.Combine(LocalSourceDirectory, relative));
		}
	}

	/// <summary>
	/// Where the program runs from on the target: the deployment path of the debug settings, with
	/// the project's variables expanded, or the program where the build made it.
	/// </summary>
	public string DeploymentPath
	{
		get
		{
			string path = (Configuration.Debug as RemoteDebugSubsystemSettings)?.DeploymentTargetPath;
			if (string.IsNullOrEmpty(path))
				return MainOutput;
			return BuildEnv.ExpandVariables(path);
		}
	}

	/// <summary>
	/// The project's name as its settings file gives it, for messages.
	/// </summary>
	public string ShortProjectName => Path.GetFileNameWithoutExtension(ProjectSettings.SavedFileName);

	/// <summary>
	/// The MSBuild project file that builds the project (its MSBuild build settings, relative to the
	/// project directory), which holds the configurations itself; null for a project that its
	/// settings alone describe, with the overrides of each configuration in them.
	/// </summary>
	public string ProjectFile => (Configuration.Build as VisualGDB.Backend.Subsystems.Build.MSBuild.MSBuildSubsystemSettings)?.ProjectFile;

	/// <summary>
	/// Runs commands on the build host; null when the project is built on this computer.
	/// </summary>
	public CommandRunner2 BuildRunner => IsRemote ? GetCommandRunner(BuildHost, false) : null;

	/// <summary>
	/// The machine that runs the helper tools built for the program (the live-memory agent) when
	/// it is not the build machine: the target; null when they run where the project is built.
	/// </summary>
	public RemoteHostSettings DownloadConnectionOverride => RemoteHostSettings.IsValid(TargetHost) && !TargetHost.Equals(BuildHost) ? TargetHost : null;

	/// <summary>
	/// True when the program runs on another machine than the one that builds it, so the build's
	/// output is deployed to it.
	/// </summary>
	public bool NeedsDeployment => DownloadConnectionOverride != null;

	/// <summary>
	/// Runs commands on the machine of the helper tools: the target; null for this computer.
	/// </summary>
	public CommandRunner2 FileSystemForDownloadSupportTool => RemoteHostSettings.IsValid(TargetHost) ? GetCommandRunner(TargetHost, false) : null;

	/// <summary>
	/// A helper tool for the target is built on the build machine with the project's toolchain
	/// and copied over when the two machines differ; otherwise it is compiled where it runs.
	/// </summary>
	public bool WantCompileOnTarget => DownloadConnectionOverride != null && RemoteHostSettings.IsValid(BuildHost);

	/// <summary>
	/// The toolchain that the build settings name; default when they name none.
	/// </summary>
	/// <summary>
	/// The command runner of the machine that runs the program (TargetHost; this computer when it
	/// is not set).
	/// </summary>
	public CommandRunner2 TargetRunner => GetCommandRunner(TargetHost, false);

	/// <summary>
	/// The kind of program the project's toolchain builds; Unknown without a toolchain.
	/// </summary>
	public BSPEngine.ToolchainType ToolchainType => Toolchain?.ToolchainBinding?.Toolchain?.ToolchainType ?? BSPEngine.ToolchainType.Unknown;

	/// <summary>
	/// The project's toolchain builds for ARM (its GNU target is arm-...); false without a toolchain.
	/// </summary>
	public bool IsARM => EmbeddedDebugSubsystem.GetArchitecture(Toolchain?.ToolchainBinding?.Toolchain) == DebugArchitecture.ARM;

	public ToolchainKey ToolchainID => (Configuration.Build as BuildSubsystemSettingsWithToolchain)?.ToolchainID ?? default(ToolchainKey);

	ToolchainInfo _Toolchain;

	/// <summary>
	/// The toolchain that the project is built with: the one of this machine whose ID is the
	/// build settings' ToolchainID (an empty version matches any version), evaluated with the
	/// project's variables for the build machine. Null when the build settings name none or no
	/// such toolchain is found.
	/// </summary>
	public ToolchainInfo Toolchain
	{
		get
		{
			if (_Toolchain == null)
			{
				ToolchainKey key = ToolchainID;
				if (string.IsNullOrEmpty(key.ID))
					return null;
				ManagedToolchain found = AppHost.FrameworkCatalog.Toolchains.AllToolchains.FirstOrDefault(t => t.UniqueID == key.ID && (string.IsNullOrEmpty(key.Version) || t.Key.Version == key.Version));
				_Toolchain = found?.Evaluate(BuildEnv, new EvaluationContext2(IsRemote ? BuildHost.Transport : default(TransportType)));
			}
			return _Toolchain;
		}
	}

	/// <summary>
	/// The sysroot directory of the project's toolchain (the configured one, or the one its gcc
	/// reports); false when there is no toolchain or it has no sysroot.
	/// </summary>
	public bool TryGetSysroot(out string sysroot)
	{
		sysroot = null;
		try
		{
			sysroot = Toolchain?.GetSysroot();
		}
		catch
		{
		}
		return !string.IsNullOrEmpty(sysroot);
	}
}
