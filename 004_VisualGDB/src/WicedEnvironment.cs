using System.IO;
using ZalmeZa.Commands;

/// <summary>
/// Stand-in at the boundary of the WICED SDK build plug-in (in no part): where a WICED
/// application builds (WicedBuildSubsystem.GetEnvironment). The SDK's top Makefile builds the
/// make target "(application)-(platform)" from the SDK's directory, into build/(target).
/// </summary>
internal class WicedEnvironment
{
	/// <summary>
	/// The WICED SDK's directory, where make runs.
	/// </summary>
	public readonly string RootDirectory;

	/// <summary>
	/// The application's own makefile ((application folder)/(name).mk, whose NAME names the
	/// application's component).
	/// </summary>
	public readonly string MakefilePath;

	/// <summary>
	/// The make target: the application and the platform ("snip.scan-BCM943362WCD4").
	/// </summary>
	public readonly string TargetName;

	public WicedEnvironment(string rootDirectory, string makefilePath, string targetName)
	{
		RootDirectory = rootDirectory;
		MakefilePath = makefilePath;
		TargetName = targetName;
	}

	public string BuildDirectory => Path.Combine(RootDirectory, "build", TargetName);

	/// <summary>
	/// The directory of the SDK's GCC toolchain for the build host.
	/// </summary>
	public string GetToolchain() => Path.Combine(RootDirectory, "tools", "ARM_GNU");

	/// <summary>
	/// The make command of the target (or of the target followed by extraTarget): with jobs
	/// parallel jobs, the extra arguments, VERBOSE=1 when verbose is set (the commands are printed)
	/// and -n -k when dryRun is set (the commands are printed, not run).
	/// </summary>
	public CommandLineAction GetMakeCommand(int jobs, string extraArgs, string extraTarget, bool verbose, bool dryRun)
	{
		string target = extraTarget == null ? TargetName : TargetName + " " + extraTarget;
		string arguments = target + " -j" + jobs + (verbose ? " VERBOSE=1" : "") + (dryRun ? " -n -k" : "") + (string.IsNullOrEmpty(extraArgs) ? "" : " " + extraArgs);
		return new CommandLineAction { Command = "make", Arguments = arguments, WorkingDirectory = RootDirectory };
	}
}
