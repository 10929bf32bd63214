using BSPEngine;
using ZalmeZa.Commands;

/// <summary>
/// What a toolchain probe (the compiler specs of a configuration, a toolchain test) runs with: the
/// connections to the build and target machines (null: this computer), the variables, the toolchain
/// and its flags, the directory the probe runs in, and whether the test program is linked.
/// </summary>
internal class ConfigureOptions
{
	public readonly CommandRunner2 BuildHost;
	public readonly CommandRunner2 TargetHost;
	public readonly BuildEnvironment Environment;
	public readonly ToolchainInfo Toolchain;
	public readonly ToolFlags Flags;
	public readonly string WorkingDirectory;
	/// <summary>
	/// Passed on by the CMake subsystem; null for the other probes.
	/// </summary>
	public readonly object Virtualization;
	/// <summary>
	/// A preparation step that the target needs before the probe; the embedded tester refuses one.
	/// </summary>
	public readonly object AdditionalTargetPreparation;
	/// <summary>
	/// Set for a probe that only reads the specs: the test program is then compiled but not linked.
	/// </summary>
	public readonly bool SkipLinking;
	public ProbeLanguage Language = ProbeLanguage.Auto;

	public ConfigureOptions(CommandRunner2 buildHost, CommandRunner2 targetHost, BuildEnvironment environment, ToolchainInfo toolchain, ToolFlags flags, string workingDirectory, object virtualization, object additionalTargetPreparation, object reserved, bool skipLinking)
	{
		BuildHost = buildHost;
		TargetHost = targetHost;
		Environment = environment;
		Toolchain = toolchain;
		Flags = flags;
		WorkingDirectory = workingDirectory;
		Virtualization = virtualization;
		AdditionalTargetPreparation = additionalTargetPreparation;
		SkipLinking = skipLinking;
	}
}
