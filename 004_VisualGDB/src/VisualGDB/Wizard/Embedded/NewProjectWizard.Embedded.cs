/*
 * Groups the chosen toolchain, its test result, the MCU, tool flags, smart configurator result and
 * configurable project paths for an embedded project.
 */
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;
using VisualGDB.Backend.NewToolchainEngine;
using BSPEngine;
using VisualGDB.Wizard.Portable.Embedded;

namespace VisualGDB.Wizard.Embedded
{
	public struct EmbeddedMCUSettings
	{
		public ManagedToolchain SelectedToolchain;
		public CompilerSpecsProvider.ToolchainTestResult ToolchainTestResult;
		public BSPEngine.LoadedBSP.ConfiguredMCU SelectedMCU;
		public ToolFlags ToolFlags;
		public SmartConfiguratorRunResult SmartConfiguratorResult;

		/// <summary>
		/// SelectedMCU and its BSP chain must be set, since they are dereferenced here.
		/// </summary>
		public string GetEmbeddedProfileFileName()
		{
			var mak = SelectedMCU.BSP.BSP.GeneratedMakFileName;
			// A generated make file name such as board.mak gives board.xml. Without one, the fixed
			// name MCU.xml is used.
			if (mak != null)
				return Path.ChangeExtension(mak, ".xml");
			return "MCU.xml";
		}
		public string ConfigurableProjectFileName;
		public string[] ConfigurableProjectSubdirectories;
	}
}
