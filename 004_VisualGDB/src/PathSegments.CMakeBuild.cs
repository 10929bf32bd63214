using VisualGDB.Backend.Subsystems.Build.CMake;
using ZalmeZa.Commands;

/// <summary>
/// What the CMake build subsystem asks of the project context: how the test framework and the
/// toolchain file reach the configure run, and whether files may be written for it.
/// </summary>
internal partial class PathSegments
{
	/// <summary>
	/// An advanced CMake project (one with project mode settings) references its test framework
	/// from its targets: the framework stays out of the generated toolchain file, and flags that
	/// edit it go to the startup target instead of the project-wide settings.
	/// </summary>
	public bool SkipTestFramework => (Configuration.Build as CMakeBuildSubsystemSettings)?.ProjectModeSettings != null;

	/// <summary>
	/// Set by the maker of the context when it configures the project a second time in one run:
	/// the second stage gets a toolchain file of its own and exports no compile commands.
	/// </summary>
	public bool IsSecondStageProject { get; set; }

	/// <summary>
	/// The toolchain file kept with the project names the tools under ${TOOLCHAIN_ROOT} where the
	/// configure run passes that variable: a toolchain with a directory of its own whose compilers
	/// are not reached through a wrapper.
	/// </summary>
	public bool RelativeToolchainPaths => Toolchain?.ToolchainDirectory != null && !Toolchain.UseCompilerWrapper;

	/// <summary>
	/// The build machine when it is a virtual one (a Vagrant box, a WSL distribution or a managed
	/// VM), which a toolchain probe runs through; null for other hosts and local builds.
	/// </summary>
	public RemoteHostSettings VirtualizationRequest
	{
		get
		{
			var host = BuildHost;
			if (!RemoteHostSettings.IsValid(host))
				return null;
			switch (host.Transport)
			{
				case TransportType.Vagrant:
				case TransportType.LinuxSubsystem:
				case TransportType.ManagedVM:
					return host;
				default:
					return null;
			}
		}
	}

	/// <summary>
	/// A context made only to read what the project's settings say (CreationOnly, None) writes no
	/// files for the project.
	/// </summary>
	public bool IsSandboxed => Flags == ContextFlags.CreationOnly || Flags == ContextFlags.None;

	/// <summary>
	/// Asks whether a generated file that differs from the build machine's copy is uploaded: null
	/// where nobody can be asked (no GUI), else the user's answer.
	/// </summary>
	public bool? QueryUploadPermission()
	{
		if (AppHost.GUIService == null)
			return null;
		return Dialogs2.AskYesNo("The CMake toolchain file on " + RemoteHostSettings.GetUserFriendlyComputerName(BuildHost) + " differs from the one generated for " + ShortProjectName + ". Upload the new one?");
	}
}
