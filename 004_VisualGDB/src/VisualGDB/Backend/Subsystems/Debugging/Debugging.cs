using System;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Xml.Schema;
using System.Xml.Serialization;
using ZalmeZa;
using ZalmeZa.Commands;
using EnvDTE;
using System.Runtime.CompilerServices;
using VisualGDBExtensibility.LiveWatch;

namespace VisualGDB.Backend.Subsystems.Debugging
{
	public class LiveVariable
	{
		public string Expression;
		public string PreprocessedExpression;
		public string Type;
		public bool Enabled = true;
		public ScalarCondition Breakpoint;
		public bool Plot, IsCollapsed, IsFavorite;

		/// <summary>
		/// Shows the expression text in lists; returns null when no expression is set.
		/// </summary>
		public override string ToString()
		{
			return Expression;
		}
	}

	/// <summary>
	/// The XML type name is the key used to find these settings in saved files, so renaming it
	/// makes existing files unreadable.
	/// </summary>
	[XmlType("com.visualgdb.debug.android")]
	public class AndroidDebugSubsystemSettings : DirectDebugSubsystemSettingsBase
	{
		public string PreferredDevice;										//Use this one if more than one are available. If null, just use the first one.
		/// <summary>
		/// Ports default to the same value on both ends; the timeout is in milliseconds, so 10000
		/// is ten seconds.
		/// </summary>
		public int RemotePort = 5039, LocalPort = 5039, GDBServerStartupTimeout = 10000;
		public bool UseDefaultInstallDir, ShowLogCat = true;
		public int AdditionalGDBServerStartupDelay;
		public bool DoubleSlashWorkaround, EnableThreadNameWatcher = true;
		public VisualGDBProjectHelpers.AlreadyRunningDecision AlreadyRunningDecision;
		public string ServiceProcessToAttach;
		public string ToolchainWithGDB;
		public bool UseLLDB;
		/// <summary>
		/// Kept out of the XML, so the preset is lost on save and reload.
		/// </summary>
		[XmlIgnore]
		public object CustomDebugPreset;					//Do not serialize this one
		public string LaunchAMStartParameters;
		public string StartupActivity;
		public string GDBServer;
		public string GDBExecutableOverride;
		public AppProcessExecutableType AppProcess;

		public string ExtraInstallFlags;

		//These workarounds are only used for pre-4.9 toolchains
		public LinkerWorkaroundMode SharedLibraryBreakpointWorkaroundMode;		//Let VisualGDB detect the mode
		public string AdditionalSearchPath;										//Use with share-libraries or custom apps
		public bool EnableRunAsWorkaround;

		public string EABIOverride;

		public enum LinkerWorkaroundMode
		{
			AutoDetect,
			Disabled,
			EnabledWithEvenAddress,
			EnabledWithOddAddress,
		}

		public struct StandaloneExeDebugSettings
		{
			public DebugStartMode LaunchMode;
			public string DeploymentDirectory;
			public string WorkingDirectory;
			public string CommandLineArguments;
			public ModifiedEnvirionment Environment;
			public string RunAsPackage;

			//The following option only works with adb.exe shell -c '<command>' syntax in 2014 CTP 1. Do not use it with SSH/telnet or in early updates of NVidia and ST NDKs.
			public bool StartGDBServerAsRoot;

			public enum DebugStartMode
			{
				NewInstance,
				AttachAuto,
				AttachManual,
			}
		}

		/// <summary>
		/// Only the deployment directory gets a default; the other fields start as null, false or
		/// the first enum value.
		/// </summary>
		public StandaloneExeDebugSettings StandaloneExeSettings = new StandaloneExeDebugSettings() { DeploymentDirectory = "/data/local/tmp" };
	}
}
