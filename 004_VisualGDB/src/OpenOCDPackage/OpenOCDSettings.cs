using System.Collections.Generic;

namespace OpenOCDPackage
{
	/// <summary>
	/// The saved settings of the OpenOCD debug method: the OpenOCD program, the interface (probe) and
	/// target (device) scripts it is started with, the adapter frequencies, its command line and the
	/// GDB commands run after GDB connects. The host saves it as one of
	/// OpenOCDDebugController.SettingsObjectTypes; InteropSettingsConverter fills it from an imported
	/// launch configuration.
	/// </summary>
	public class OpenOCDSettings
	{
		public string OpenOCDBinaryPath;
		/// <summary>
		/// The probe's script, relative to OpenOCD's scripts folder (e.g. interface/stlink.cfg).
		/// </summary>
		public string InterfaceScript;
		/// <summary>
		/// The device's script, relative to OpenOCD's scripts folder; null: none is named.
		/// </summary>
		public string TargetScript;
		/// <summary>
		/// The adapter frequency in kHz while debugging; 0: the scripts' own.
		/// </summary>
		public int NormalScriptFrequency;
		/// <summary>
		/// The adapter frequency in kHz while the FLASH memory is programmed; 0: the scripts' own.
		/// </summary>
		public int BoostedScriptFrequency;
		/// <summary>
		/// OpenOCD's arguments (-f script, -c command).
		/// </summary>
		public string CommandLine;
		public List<string> StartupCommands = new List<string>();
		/// <summary>
		/// The launch configuration the settings were imported from; null when they were not.
		/// </summary>
		public string InteropModeHint;
	}
}
