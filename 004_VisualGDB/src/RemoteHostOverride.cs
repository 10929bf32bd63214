/// <summary>
/// A project subsystem whose toolchain is the default toolchain of its remote host: the
/// missing-toolchain repair (ToolchainRepairCheck) has it replace that default in the project
/// (its project file) instead of the build settings' ToolchainID.
/// </summary>
internal interface RemoteHostOverride
{
	void SubstituteDefaultRemoteToolchainID(string projectFile, BSPEngine.ToolchainKey oldKey, BSPEngine.ToolchainKey newKey);
}
