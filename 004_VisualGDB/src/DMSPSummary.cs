using System.Text.RegularExpressions;

/// <summary>
/// An installed embedded debug package (EDP.xml) as BspManager keeps it: its folder, the filters
/// that say which BSPs and toolchains it serves (null: any), and the IDs of its debug methods.
/// </summary>
internal class DMSPSummary
{
	public string Directory;
	public Regex GNUTargetFilter;
	public Regex NegativeTargetFilter;
	public Regex ToolchainIDFilter;
	public Regex BSPFilter;
	public Regex NegativeBSPFilter;
	public string[] AvailableMethods;

	public override string ToString() => Directory;
}
