/// <summary>
/// A toolchain evaluated for a build, as far as other parts need to tell which one it is.
/// </summary>
public interface Toolchain2
{
	/// <summary>
	/// The ID of the toolchain package it came from; null for a toolchain that the user described.
	/// </summary>
	string ToolchainID { get; }
}
