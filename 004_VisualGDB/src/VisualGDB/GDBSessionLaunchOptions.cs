using System.Xml.Serialization;
using VisualGDB.Backend.Subsystems;
using ZalmeZa.Debugging;

namespace VisualGDB
{
	/// <summary>
	/// What the IDE asks of one debug or run session: the project settings it starts from (a settings
	/// file, settings already loaded, or an external Android project), what the IDE knows of the
	/// project, and the special kinds of session (attach, dump file, CMake script, tracing). The
	/// debug engine receives it as XML.
	/// </summary>
	public class GDBSessionLaunchOptions
	{
		public ProjectSettingsFileInfo MainSettingsFile;
		public IDELevelProjectInfoForDebugging ProjectInfo;
		/// <summary>
		/// Settings built by the caller; when set, they are used as they are instead of being loaded.
		/// </summary>
		[XmlIgnore]
		public VisualGDBProjectSettings2 CookedSettings;
		public string ExternalAndroidProjectFile;
		/// <summary>
		/// A program or device to debug without a project; used only when there is no settings file.
		/// </summary>
		public Add_In.QuickDebugPreset QuickDebugPreset;
		public CMakeQuickDebugPreset CMakeQuickDebugPreset;
		public Add_In.AndroidQuickDebugPreset AndroidQuickDebugPreset;
		public string PresetFileName;
		public string DebuggerSetupName;
		public DebugSessionStartMode SpecialStartMode;
		public string DebuggedDumpFile;
		/// <summary>
		/// When set, the session is recorded into this integration test file.
		/// </summary>
		public string IntegrationTestFileToRecord;
		public CMakeDebuggerEndpoint CMakeEndpoint;
		/// <summary>
		/// The profiling session to run the program in; null to debug it.
		/// </summary>
		public LanlaLix.LanlaLixSettings ProfilingSettings;
		/// <summary>
		/// A session that debugs something other than the program itself (CMake scripts, a trace).
		/// </summary>
		public HighLevelDebugParameters HighLevelParameters;

		public GDBSessionLaunchOptions()
		{
		}

		public GDBSessionLaunchOptions(IDELevelProjectInfoForDebugging projectInfo)
		{
			ProjectInfo = projectInfo;
		}

		/// <summary>
		/// The CMake server to debug the configuration step through.
		/// </summary>
		public class CMakeDebuggerEndpoint
		{
			public string Hostname;
			public int Port;
			/// <summary>
			/// A location (file:line) to stop at when the session starts; null for none.
			/// </summary>
			public string InitialTargetBreakpoint;
		}

		[XmlInclude(typeof(CMakeDebugParameters))]
		[XmlInclude(typeof(DAPCMakeDebugParameters))]
		[XmlInclude(typeof(TraceDebugParameters))]
		public abstract class HighLevelDebugParameters
		{
		}

		public class CMakeDebugParameters : HighLevelDebugParameters
		{
			public string Hostname;
			public int Port;
		}

		/// <summary>
		/// CMake scripts debugged over the debug adapter protocol, through a pipe or a TCP endpoint.
		/// </summary>
		public class DAPCMakeDebugParameters : HighLevelDebugParameters
		{
			public string Endpoint;
			public SimpleBreakpointRequest[] InitialBreakpoints;

			public struct SimpleBreakpointRequest
			{
				public string File;
				public int OneBasedLine;
			}
		}

		/// <summary>
		/// Views the recorded trace of the project instead of debugging it.
		/// </summary>
		public class TraceDebugParameters : HighLevelDebugParameters
		{
		}
	}
}
