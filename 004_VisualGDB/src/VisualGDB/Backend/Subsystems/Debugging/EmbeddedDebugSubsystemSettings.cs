using System.Xml.Serialization;
using BSPEngine;

namespace VisualGDB.Backend.Subsystems.Debugging
{
	/// <summary>
	/// Debugs the program on an embedded device through a debug method of its debug package (a
	/// GDB stub such as OpenOCD or a J-Link server), with the RTOS thread plug-in, FLASH patching,
	/// software tracing and code coverage chosen for the project.
	/// </summary>
	[XmlType("com.visualgdb.debug.embedded")]
	public class EmbeddedDebugSubsystemSettings : DebugSubsystemSettingsBase
	{
		/// <summary>
		/// The debug method and its settings; ID is null when none was chosen yet.
		/// </summary>
		public DebugMethodReference DebugMethod;

		/// <summary>
		/// Stops at the program's entry point after it is loaded.
		/// </summary>
		public bool StepIntoEntryPoint;

		/// <summary>
		/// The RTOS thread plug-in; null or empty with AutoDetectRTOS to find the RTOS from the
		/// program's symbols.
		/// </summary>
		public string EmbeddedThreadPlugin;

		public bool AutoDetectRTOS;

		public FLASHPatcherSettings FLASHPatcher;

		public EmbeddedSoftwareTracingSettings SoftwareTracingSettings;

		public RemoteDebugSubsystemSettings.CodeCoverageSettings CodeCoverage;

		/// <summary>
		/// The instruction trace; null when the session records none.
		/// </summary>
		public EmbeddedTraceSettings TraceSettings;

		/// <summary>
		/// A copy whose own fields can be changed (a preference overriding the debug method) while
		/// the objects it refers to stay shared with this one.
		/// </summary>
		public EmbeddedDebugSubsystemSettings ShallowClone()
		{
			return (EmbeddedDebugSubsystemSettings)MemberwiseClone();
		}
	}
}
