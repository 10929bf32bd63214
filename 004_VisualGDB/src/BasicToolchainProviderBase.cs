using BSPEngine;
using VisualGDB.Backend.NewToolchainEngine;

/// <summary>
/// An entry of a toolchain list that is no toolchain itself but gets one when the user picks it
/// (download more toolchains, locate an installation, import one from a file).
/// </summary>
public abstract class BasicToolchainProviderBase
{
	public readonly ToolchainProviderIcon Icon;
	public readonly string Title;

	protected BasicToolchainProviderBase(ToolchainProviderIcon icon, string title)
	{
		Icon = icon;
		Title = title;
	}

	/// <summary>
	/// Lets the user get the toolchain; its key, or an empty key when none is chosen this way.
	/// </summary>
	public abstract ToolchainKey Run();

	public override string ToString() => Title;
}
