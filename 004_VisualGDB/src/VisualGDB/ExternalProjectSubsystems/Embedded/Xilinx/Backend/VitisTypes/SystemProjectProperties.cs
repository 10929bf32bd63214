using System;
using System.Collections.Generic;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.VitisTypes
{
	/// <summary>
	/// A system project of a Vitis workspace as "sysproj report" shows it, with the applications
	/// it packs.
	/// </summary>
	public class SystemProjectProperties : ProjectProperties
	{
		public string[] Applications;

		public SystemProjectProperties(string name, Dictionary<string, string> report)
			: base(name, report)
		{
			// The application names stand in one row, separated by spaces or commas.
			report.TryGetValue("applications", out var apps);
			Applications = (apps ?? "").Split(new[] { ' ', ',', '\t' }, StringSplitOptions.RemoveEmptyEntries);
		}
	}
}
