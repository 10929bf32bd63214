using System;
using System.Collections.Generic;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.VitisTypes
{
	/// <summary>
	/// A domain of the active platform as "domain report" shows it.
	/// </summary>
	public class DomainProperties
	{
		public string Name;
		public string Processor;
		public string OS;
		public string Architecture;

		public DomainProperties(string name, Dictionary<string, string> report)
		{
			Name = name;
			report.TryGetValue("processor", out Processor);
			report.TryGetValue("os", out OS);
			report.TryGetValue("arch", out Architecture);
		}

		/// <summary>
		/// The domains that XSCT makes for the boot loaders of a platform (zynq_fsbl, zynqmp_fsbl,
		/// zynqmp_pmufw): no application is created on them.
		/// </summary>
		public bool IsBootDomain => Name != null && (Name.EndsWith("_fsbl", StringComparison.OrdinalIgnoreCase) || Name.EndsWith("_pmufw", StringComparison.OrdinalIgnoreCase));
	}
}
