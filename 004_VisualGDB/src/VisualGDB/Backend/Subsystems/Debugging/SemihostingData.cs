/*
 * Debugging types: APK deployment records, a driver-check setting contract, live memory module
 * filters, leak check levels and tracing capability flags.
 */
using System;
using System.Windows.Forms;
using MeldeTia;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDBExtensibility;

namespace VisualGDB.Backend.Subsystems.Debugging
{
	public class ApkDeploymentStatus
	{
		public string ApkFile;
		public string DeviceID;
		public DateTime ApkTimestamp;
		public DateTime LastDeployment;
	}

	public interface ISettingsObjectWithDriverCheckSetting
	{
		bool CheckInterfaceDrivers { get; set; }
	}

	public struct LiveMemoryModuleFilter
	{
		public string ModuleName;
		public bool IsEnabled;
	}

	public enum MemoryLeakCheckMode
	{
		no,
		summary,
		yes,
		full
	}

	/// <summary>
	/// Full is WhileDebugging | Separate, value 3, so testing Full for either bit succeeds.
	/// </summary>
	[Flags] public enum SoftwareTracingCapability
	{
		None = 0,
		WhileDebugging = 1,
		Separate = 2,
		Full = WhileDebugging | Separate,
	}

	public enum StateMachineHandling
	{
		Run,
		Stop
	}
}
