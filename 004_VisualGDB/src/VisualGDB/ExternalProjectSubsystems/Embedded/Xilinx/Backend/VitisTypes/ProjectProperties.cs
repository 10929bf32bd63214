using System.Collections.Generic;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.VitisTypes
{
	/// <summary>
	/// A project of a Vitis workspace as XSCT reports it ("app report", "sysproj report"): its
	/// name and the platform file (.xpfm) it is built for.
	/// </summary>
	public abstract class ProjectProperties
	{
		public string Name;
		public string Platform;

		/// <summary>
		/// Fills the fields from the report's property/value rows (property names in lower case).
		/// </summary>
		protected ProjectProperties(string name, Dictionary<string, string> report)
		{
			Name = name;
			report.TryGetValue("platform", out Platform);
		}
	}
}
