using VisualGDB.Backend.NewToolchainEngine;

/// <summary>
/// The debug session settings of an embedded project whose subsystem makes none of its own
/// (EmbeddedDebugSubsystem.CreateSessionFor): the project's toolchain, nothing more.
/// </summary>
internal class DefaultDebugSession : DebugSession3
{
	public DefaultDebugSession(ManagedToolchain toolchain)
		: base(toolchain)
	{
	}
}
