using System.Collections.Generic;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.VitisTypes
{
	/// <summary>
	/// An application or library project of a Vitis workspace as "app report" shows it.
	/// </summary>
	public class AppProjectProperties : ProjectProperties
	{
		public string Domain;

		public AppProjectProperties(string name, Dictionary<string, string> report)
			: base(name, report)
		{
			report.TryGetValue("domain", out Domain);
		}
	}
}
