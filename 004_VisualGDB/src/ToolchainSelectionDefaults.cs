using BSPEngine;

/// <summary>
/// Which toolchain a toolchain choice starts with: a given toolchain (its ID, and its version when
/// one is given), or (Default) the one last chosen for the same kind of toolchain.
/// </summary>
public struct ToolchainSelectionDefaults
{
	public readonly ToolchainKey? PreferredToolchain;

	ToolchainSelectionDefaults(ToolchainKey? preferredToolchain)
	{
		PreferredToolchain = preferredToolchain;
	}

	public static ToolchainSelectionDefaults Default => new ToolchainSelectionDefaults(null);

	/// <summary>
	/// A key without an ID names no toolchain and gives Default.
	/// </summary>
	public static ToolchainSelectionDefaults FromKey(ToolchainKey key) => new ToolchainSelectionDefaults(string.IsNullOrEmpty(key.ID) ? null : key);
}
