using BSPEngine;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDBProjectHelpers;

namespace VisualGDB.Add_In
{
	/// <summary>
	/// A Quick Debug preset for an ELF file debugged on an embedded device: the device (BSP and
	/// MCU), the toolchain, and the debug method, thread plug-in and tracing to use.
	/// </summary>
	public class EmbeddedQuickDebugSettings : QuickDebugSettingsBase
	{
		public string BSPID;
		public string MCUID;
		public string MCUDefinitionFile;
		public string ToolchainID;
		public string ToolchainVersion;
		public string DebuggedELFFile;
		public DebugMethodReference DebugMethod;
		public bool StopAtEntryPoint;
		/// <summary>
		/// The RTOS thread plug-in; empty to detect the RTOS.
		/// </summary>
		public string ThreadPlugin;
		public FLASHPatcherSettings FLASHPatcher;
		public EmbeddedSoftwareTracingSettings SoftwareTracingSettings;
		public SourceDirMapping SourceDirMappings;
	}
}
