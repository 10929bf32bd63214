using BSPEngine;

/// <summary>
/// An installed BSP as BspManager lists it: the folder, with the ID, version, GNU target and
/// toolchain read when the BSP was found, the multi-version folder it sits in (null: none) and,
/// for a BSP the user imported, its registration.
/// </summary>
internal class ExtendedBSPSummary : BSPSummary
{
	public readonly string ID;
	public readonly string Version;
	public readonly string GNUTarget;
	/// <summary>
	/// The toolchain the BSP was loaded with; null when it was loaded without one, so that it
	/// suits every toolchain of its target.
	/// </summary>
	public readonly string ToolchainID;
	public readonly MultiVersionContext MultiVersionContext;
	/// <summary>
	/// The package description of the BSP as it was loaded.
	/// </summary>
	public readonly BoardSupportPackage BSP;
	public ImportedBSPTag ImportedTag;

	public ExtendedBSPSummary(LoadedBSP bsp, MultiVersionContext multiVersionContext) : base(bsp.Directory)
	{
		ID = bsp.BSP?.PackageID;
		Version = bsp.BSP?.PackageVersion;
		GNUTarget = bsp.BSP?.GNUTargetID;
		ToolchainID = bsp.Toolchain?.Toolchain?.ToolchainID;
		MultiVersionContext = multiVersionContext;
		BSP = bsp.BSP;
	}

	public override string ToString() => ID + " " + Version + " (" + Directory + ")";
}
