namespace VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.VitisTypes
{
	/// <summary>
	/// Names a domain of a parsed workspace to XSCT: its platform, its name and the root of its BSP
	/// (ParsedVitisWorkspace.Domain.MakeDescriptor). Only a domain with all three has a BSP that
	/// XSCT can work on.
	/// </summary>
	public class DomainDescriptor
	{
		public string PlatformName;
		public string DomainName;
		public string BSPRoot;

		public bool HasBSP => PlatformName != null && DomainName != null && BSPRoot != null;
	}
}
