using System.Xml.Serialization;
using VisualGDBProjectHelpers;

namespace VisualGDB.Backend.Subsystems.Debugging
{
	/// <summary>
	/// Debugs the program on a Linux machine reached over SSH (or on this machine through the
	/// same path), deploying the built files there first.
	/// </summary>
	[XmlType("com.visualgdb.debug.remote")]
	public class RemoteDebugSubsystemSettings : DirectDebugSubsystemSettingsBase
	{
		public enum DeploymentCondition
		{
			Always,
			Never,
		}

		public class CoverageDirectory
		{
			public string BuildTimeDirectory;
			public string RuntimeDirectory;
			/// <summary>
			/// Optional: where the sources lie on this machine.
			/// </summary>
			public string BaseDirectory;
		}

		public class CodeCoverageSettings
		{
			public bool Enabled;
			public string CoverageReportDirectory;
			/// <summary>
			/// Null or empty runs the gcov of the toolchain.
			/// </summary>
			public string GCovExecutableOverride;
			public CoverageDirectory[] ExtraCoverageFileDirectories;
		}

		/// <summary>
		/// A Valgrind tool that runs the program under its gdbserver on <see cref="GDBPort"/>.
		/// </summary>
		[XmlInclude(typeof(MemcheckSettings))]
		[XmlInclude(typeof(HelgrindSettings))]
		[XmlInclude(typeof(DRDSettings))]
		[XmlInclude(typeof(CustomAnalyzerSettings))]
		public abstract class ValgrindDynamicAnalysisSettings
		{
			public string ExtraArguments;
			public int GDBPort;
		}

		public class MemcheckSettings : ValgrindDynamicAnalysisSettings
		{
			public MemoryLeakCheckMode LeakCheckMode = MemoryLeakCheckMode.full;
		}

		public class HelgrindSettings : ValgrindDynamicAnalysisSettings
		{
		}

		public class DRDSettings : ValgrindDynamicAnalysisSettings
		{
		}

		/// <summary>
		/// The extra arguments are passed alone, so they must name the tool (--tool=...).
		/// </summary>
		public class CustomAnalyzerSettings : ValgrindDynamicAnalysisSettings
		{
		}

		public bool RunGDBUnderSudo;
		public string LdLibraryPath;
		public string DeploymentTargetPath;
		public DeploymentCondition DeploymentMode;
		public bool DeployWhenLaunchedWithoutDebugging;
		public bool StripDebugSymbolsDuringDeployment;
		public bool KeepConsoleAfterExit;
		/// <summary>
		/// Null uses the default terminal.
		/// </summary>
		public string CustomTerminalProgram;
		public X11Mode X11WindowMode;
		public bool RunLiveMemoryAgentAsRoot;
		public bool SuppressTTYCreation;
		public bool IndexDebugSymbols;
		/// <summary>
		/// Null uses the default symbol cache directory.
		/// </summary>
		public string SymbolIndexDirectory;
		public SharedLibrarySymbolSettings SharedLibrarySymbols;
		public CodeCoverageSettings CodeCoverage;
		/// <summary>
		/// Null debugs the program without a Valgrind tool.
		/// </summary>
		public ValgrindDynamicAnalysisSettings DynamicAnalysis;
	}
}
