using System.IO;
using BSPEngine;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDBProjectHelpers;

namespace VisualGDB.Add_In
{
	/// <summary>
	/// An APK debugged without an Android project (the custom APK command): the package to deploy
	/// and start, where its native libraries are, and how GDB is started for it. It travels in
	/// AndroidDebugSubsystemSettings.CustomDebugPreset to the launcher. Each saved preset is one file
	/// in the presets folder.
	/// </summary>
	public class AndroidQuickDebugPreset : XmlTools.SerializableObjectWithFileNameTracking
	{
		public string APKFile;
		/// <summary>
		/// The folder with one subfolder of unstripped native libraries per ABI.
		/// </summary>
		public string LibraryDirectory;
		public string StartupActivity;
		public string LaunchAMStartParameters;
		/// <summary>
		/// The toolchain whose GDB is used; empty for the one the debug settings name.
		/// </summary>
		public string ToolchainWithGDB;
		/// <summary>
		/// Makes the app wait for the debugger so that its startup code can be debugged.
		/// </summary>
		public bool DebugStartup;
		/// <summary>
		/// The APK is already installed on the device and is not deployed again.
		/// </summary>
		public bool SkipDeployment;
		public AndroidDebugSubsystemSettings.LinkerWorkaroundMode LinkerBreakpointWorkaroundMode;
		public bool EnableRunAsWorkaround;
		/// <summary>
		/// GDB is told to use relative paths only, so it lists no source files.
		/// </summary>
		public bool DisableSourceListing;
		public GDBStartup AdditionalGDBCommands;

		public static readonly SerializableObjectCollection<AndroidQuickDebugPreset> Manager = new SerializableObjectCollection<AndroidQuickDebugPreset>(Path.Combine(AppHost.CacheRoot, "AndroidQuickDebugPresets"), ".xml", p => Path.GetFileNameWithoutExtension(p.APKFile));

		public void Save()
		{
			Manager.Save(this, null);
		}
	}
}
