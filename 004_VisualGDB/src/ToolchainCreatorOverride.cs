/// <summary>
/// A project subsystem that keeps the toolchain of its project itself (rather than in the build
/// settings' ToolchainID; the embedded project's BspContext, in its profile): the missing-toolchain
/// repair (ToolchainRepairCheck) hands it the toolchain that was downloaded or chosen instead.
/// </summary>
internal interface ToolchainCreatorOverride
{
	void SetToolchainKey(BSPEngine.ToolchainKey key);
}
