using VisualGDB.Backend.NewToolchainEngine;
using ZalmeZa.Commands;

/// <summary>
/// What the package's commands ask of a project's context: the kind of project and the
/// toolchains that its terminals are opened with.
/// </summary>
internal partial class PathSegments
{
	/// <summary>
	/// The project subsystem made from the active configuration's settings; null when no plug-in
	/// handles them.
	/// </summary>
	public ISubsystem GetProjectHandler() => ProjectSubsystem;

	/// <summary>
	/// The toolchain that the project is built with, on the build machine.
	/// </summary>
	public ToolchainInfo GetToolchain() => Toolchain;

	/// <summary>
	/// The project's toolchain with what it needs to be evaluated for the machine that runs a
	/// Linux project's program (FileExtensionHelper.ToToolchain); null for another kind of project.
	/// </summary>
	public LinuxToolchainSetup GetLinuxToolchainSetup()
	{
		if (LinuxProject == null)
			return null;
		return new LinuxToolchainSetup { Toolchain = Toolchain?.Identity as ManagedToolchain, Environment = BuildEnv, Host = TargetHost };
	}

	public class LinuxToolchainSetup
	{
		public ManagedToolchain Toolchain;
		public BuildEnvironment Environment;
		public RemoteHostSettings Host;
	}
}
