using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace VisualGDB
{
	/// <summary>
	/// The user's global settings (the options pages of the program): one XML file in the
	/// program's data folder, read by every action runner and written back by Save.
	/// </summary>
	public class VisualGDBSettings : CppProjectEngine.Interfaces.IReflectableSettings
	{
		public enum YesNoAsk
		{
			Ask,
			Yes,
			No,
		}

		public enum CMakeAPIType
		{
			Auto,
			FileAPI,
			ServerAPI,
			Default = Auto,
		}

		/// <summary>
		/// Which proxy variables (http_proxy, https_proxy) the tools that the program starts get.
		/// </summary>
		public enum ProxyExportMode
		{
			None,
			HTTP,
			HTTPS,
			Both,
		}

		public class CommonSettings
		{
			public enum ToolchainTestFailureAction
			{
				Ask,
				IgnoreChanges,
				SaveChanges,
			}

			/// <summary>
			/// Which projects a project-wide command or list covers: every project of the solution,
			/// the active (startup) project, or the one selected in the solution tree.
			/// </summary>
			public enum ProjectScopeFilter
			{
				AllProjects,
				ActiveProject,
				SelectedProject,
			}

			public class CodingAssistanceSettings
			{
				/// <summary>
				/// Whether the C/C++ engine serves the projects; set at the first start from the
				/// features that the installation checked out.
				/// </summary>
				public bool EnableClangIntelliSenseByDefault;
				public bool PatchTextManager;
			}

			public class BuildSettings
			{
				public bool EnableInlineBuilder = true;
				public bool UseLegacyBuildDirectories;
				/// <summary>
				/// ';'-separated libraries that symbol search skips.
				/// </summary>
				public string SkippedLibrariesForSymbolSearch;
			}

			public class DebugSettings
			{
				public bool EnableControllingTerminalWorkaround;
				public bool EnableLaunchPatcher = true;
				public bool LocateMissingSourceFiles = true;
				/// <summary>
				/// Milliseconds that GDB is left running after a resume before a break-in is sent
				/// (the IDE package reads this field by name into ResponseSession.BreakInDelayMs).
				/// </summary>
				public int MinimalPauseBetweenResumeAndBreakIn = 300;
				public bool RunGDBInJobObjects = true;
				public bool ShowHexAndDecValues;
				public bool ShowNoRegisterGroupsWarning = true;
				public bool ShowPathFixTooltip = true;
				public bool ShowSlowSymbolLoadTip = true;
				public bool SupportWatchFormatSpecifiers = true;
				/// <summary>
				/// Milliseconds after a resume before the thread window is refreshed.
				/// </summary>
				public int ThreadWindowWorkaroundDelay = 500;
				public bool TreatBracketedNatvisExpressionsAsCast = true;
				public bool Unescape8BitChars;
				public YesNoAsk UseProjectSettingsWhenAttaching = YesNoAsk.Ask;
				public string ValueGroupSeparator;
				public bool WarnIfGDBCrashes = true;
				public bool WarnIfNoBreakpointsAreHit = true;
			}

			public class DirectorySettings
			{
				public string CustomActionTemplateDirectory;
				public string ProjectTemplateDirectory;
			}

			public class FileSettings
			{
				public bool BackupMakefiles = true;
				public bool DeployStaticLibraries;
				public bool DeployToDifferentTargets = true;
				public string HeaderExtensionsToImport = "h;hpp;hxx;hh;inc";
				public string SourceExtensionsToImport = "c;cpp;cxx;cc;s;asm";
				public string SourceTransferDefaultFileMasks = "*.c;*.h;*.cpp;*.hpp;*.cxx;*.hxx;*.cc;*.hh;*.s;*.S;*.asm;Makefile;*.mak;*.mk";
			}

			public class GDBSessionSettings
			{
				public bool CaseInsensitiveSearchInGDBSession = true;
				public bool EnableCommandCompletion = true;
				public bool ShowGDBTimingBar;
			}

			public class GUISettings
			{
				/// <summary>
				/// A size with an optional suffix (for example "512M"); above it the console warns.
				/// </summary>
				public string ConsoleMemoryUseThreshold;
				public int FastFileImportThreshold = 10;
				public int HorizontalListBoxThreshold = 80;
				public int MaxLogLines = 10000;
				public string RawTerminalTimeLabelFormat;
				public bool ShowMEFWarning = true;
				public bool ShowVerticalScrollBarInRawTerminal = true;
				public bool SpecialErrorReportingForRemoteFiles = true;
				public bool UseBlackWhiteConsoleColorScheme;
				public bool UseCombinedConsoleWindow = true;
				public bool UseCommandWindowFont = true;
				/// <summary>
				/// The projects whose custom shortcuts the quick selector lists.
				/// </summary>
				public ProjectScopeFilter CustomShortcutScope;
			}

			public class OtherSettings
			{
				public ToolchainTestFailureAction ActionOnToolchainTestCancel;
				public bool ConfirmTargetDeployment = true;
				/// <summary>
				/// Milliseconds; 0 turns the deadlock check off.
				/// </summary>
				public int DeadlockCheckTimeout;
				public int DownloadThreads = 4;
				public bool EnableAutomationForAdvancedProjects;
				public bool IgnoreDeadlocksWithNoDravidorFrames = true;
				public bool IgnoreSourceControlRenamingErrors;
				public string Proxy;
				/// <summary>
				/// Credentials for the proxy; none: it is used without them.
				/// </summary>
				public string ProxyUserName, ProxyPassword;
				public ProxyExportMode ProxyVariable = ProxyExportMode.Both;
				public YesNoAsk RebuildMissingToolchainProfiles = YesNoAsk.Ask;
				public bool ShowProductUpdates = true;
				/// <summary>
				/// URL or file path of the package catalog; none: the catalog is empty.
				/// </summary>
				public string PackageCatalogLocation;
			}

			public class OutputSettings
			{
				public bool EnableVerboseOutput;
			}

			public class ProfilingSettings
			{
				/// <summary>
				/// Milliseconds to wait before connecting vgdb to a Valgrind run.
				/// </summary>
				public int DelayBeforeValgrindVgdb;
				public bool KeepRawValgrindReports;
				public int CodeCoverageHighlightOpacity = 100;
				public int LiveCodeCoverageMaxOpacity = 128;
				public int LiveCodeCoverageMinOpacity = 32;
			}

			public class ProjectLoadCheckSettings
			{
				public bool CheckArduinoPackages = true;
				public bool CheckESPIDFCheckouts = true;
				public bool CheckEmbeddedPackages = true;
				public bool CheckImportedProjects = true;
				public bool CheckMSBuildToolchains = true;
				public bool CheckMbedPackages = true;
				public bool CheckNRFConnectPackages = true;
				public bool CheckPicoSDKCheckouts = true;
				public bool CheckTestFrameworks = true;
			}

			public class SSHSettings
			{
				public bool CaptureGlobalKeysInSSHConsole;
				/// <summary>
				/// ';'-separated extensions of files that get the executable bit when uploaded.
				/// </summary>
				public string ExecutableExtensions = "sh;py;pl";
				public int ExtraPtyRequestDelay;
				public string IgnoredMismatchingEnvironmentVariables;
				public bool LogDravidorSyncTransfers;
				public int MinimalDelayBetweenPtyRequests;
				public int SSHSessionCleanupTimeoutMinutes = 10;
			}

			public class TestSettings
			{
				/// <summary>
				/// Milliseconds that a test process gets to set itself up.
				/// </summary>
				public int TestProcessSetupTimeout = 30000;
			}

			public class ToolSettings
			{
				public string CCacheLocation;
				public string CMakeLocation;
				public string DefaultPythonLocation;
				public bool EnableWSLHangWorkaround;
				public string EspressifSDKDirectory;
				public string EspressifToolsDirectory;
				public string GitLocation;
				public string PicoSDKBaseDirectory;
				public string PythonLocationForESPIDF;
				public string PythonLocationForMbed;
				public string QtDesignerLocation;
				public bool UseOptimizedWSLInterface = true;
				/// <summary>
				/// Extra environment of vagrant, in the single-string form of a modified environment.
				/// </summary>
				public string VagrantEnvironment;
				public string VagrantLocation;
				public string XMingLocation;
			}

			public BuildSettings Build = new BuildSettings();
			public CodingAssistanceSettings CodingAssistance = new CodingAssistanceSettings();
			public DebugSettings Debug = new DebugSettings();
			public DirectorySettings Directories = new DirectorySettings();
			public FileSettings Files = new FileSettings();
			public GDBSessionSettings GDBSession = new GDBSessionSettings();
			public GUISettings GUI = new GUISettings();
			public OtherSettings Other = new OtherSettings();
			public OutputSettings Output = new OutputSettings();
			public ProfilingSettings Profiling = new ProfilingSettings();
			public ProjectLoadCheckSettings ProjectLoadChecks = new ProjectLoadCheckSettings();
			public SSHSettings SSH = new SSHSettings();
			public TestSettings Test = new TestSettings();
			public ToolSettings Tools = new ToolSettings();
		}

		public class AndroidSettings
		{
			[XmlType("AndroidDebugSettings")]
			public class DebugSettings
			{
				public bool CheckLocalGDBServerOnDebugging = true;
				public bool DebugAppStartup;
				public bool DebugDeployedApp = true;
				public bool DoNotQueryAllSourceFiles;
			}

			public class IntegrationSettings
			{
				public string FrameworksDir;
				public string VSAndroidDirectoryName = "Android";
			}

			[XmlType("AndroidToolSettings")]
			public class ToolSettings
			{
				public string ANTPath;
				public string AndroidStudioPath;
				public string JDKPath;
				public string NDKPath;
				public string SDKPath;
			}

			public class TweakingSettings
			{
				public string AlternateGDBServerName;
				public int AppStartupTimeoutMsec = 10000;
				public bool ShowDWARF4Warning = true;
			}

			public DebugSettings Debug = new DebugSettings();
			public IntegrationSettings Integration = new IntegrationSettings();
			public ToolSettings Tools = new ToolSettings();
			public TweakingSettings Tweaking = new TweakingSettings();
		}

		public class EmbeddedSettings
		{
			public class FLASHPatcherSettings
			{
				public int AsyncBufferSize = 65536;
				public int SyncBufferSize = 4096;
			}

			public class KeilSettings
			{
				/// <summary>
				/// ';'-separated folders searched for device packs beside the default one.
				/// </summary>
				public string ExtraPackDirectories;
			}

			public class LiveVariableSettings
			{
				/// <summary>
				/// ';'-separated colors (names or #RRGGBB) of the plotted variables; see ParseColorList.
				/// </summary>
				public string DefaultColors = "Red;Green;Blue;Orange;Purple;Brown;Magenta;Teal";
				public bool OrderStructFieldsAlphabetically;
				public string RangeFunctions;
				public bool ShowLegend = true;
				public string ValueScalingAnchors;
			}

			[XmlType("EmbeddedOtherSettings")]
			public class OtherSettings
			{
				public bool ActivateOutputPaneWhenProgramming = true;
				public bool ConfirmMemoryProgramming = true;
				public YesNoAsk HookCompareSections = YesNoAsk.Ask;
				public string NRFConnectCheckoutDirectory;
				public bool ParallelizeRegisterUpdatingCommands = true;
				public string PicoSDKCheckoutDirectory;
			}

			public class ProfilerSettings
			{
				/// <summary>
				/// Milliseconds between two reads of the trace buffer.
				/// </summary>
				public int TracePollPeriod = 100;
			}

			public FLASHPatcherSettings FLASHPatcher = new FLASHPatcherSettings();
			public KeilSettings Keil = new KeilSettings();
			public LiveVariableSettings LiveVariables = new LiveVariableSettings();
			public OtherSettings Other = new OtherSettings();
			public ProfilerSettings Profiler = new ProfilerSettings();
		}

		public class TracingSettings
		{
			public bool DeleteExportedTracepoints;
			public int ViewedTracepointHighlightOpacity = 100;
			public bool ExpandLocalsByDefault;
			public bool MarkTracepointsFavoriteOnAdd;
			public bool OpenReportsAfterSessions = true;
			public bool ShowSideBarsWhenConfiguring = true;
			public bool ShowSideBarsWhenTracing;
			public bool SkipSpecialGlobalSymbols = true;
			/// <summary>
			/// Milliseconds after the target stops before the trace views are updated.
			/// </summary>
			public int TraceUpdateDelayAfterPause = 500;
		}

		public class CMakeSettings
		{
			public CMakeAPIType CMakeAPI;
			public string DefaultCMakeGenerator = "Ninja";
			public string DefaultCMakeToolchainDirectory;
			public bool DetectAmbiguousTargets = true;
			/// <summary>
			/// ';'-separated subfolder names that the CMake tree does not show.
			/// </summary>
			public string IngoredCMakeSubfolders;
			public bool InitialBreakForCMakeSessions;
			/// <summary>
			/// The TCP port that CMake's debugger listens on while a CMake debug session configures
			/// the project.
			/// </summary>
			public int CMakeDebuggerPort = 2020;
			public string MinimumVersion = "3.15";
			/// <summary>
			/// How the embedded resources of a target are named in the project tree.
			/// </summary>
			public ResourceDisplayMode ResourceDisplayMode;
		}

		public class XilinxSettings
		{
			public string ExtraRepositoryDirectories;
			public string VitisDirectory;

			/// <summary>
			/// Remembers the Vitis installation and writes the settings at once.
			/// </summary>
			public void SetVitisDirectory(string dir)
			{
				VitisDirectory = dir;
				_Owner?.Save();
			}

			internal VisualGDBSettings _Owner;
		}

		public class CCacheSettings
		{
			public string CacheLocation;
			public string MbedCacheLocation;
			/// <summary>
			/// Megabytes; a negative value leaves the ccache default.
			/// </summary>
			public int CacheSize = -1;
			public bool EnableDebugMode;
			public bool EnableHardlinking;
			/// <summary>
			/// ';'-separated NAME=VALUE pairs given to ccache.
			/// </summary>
			public string ExtraCCacheEnvironment;
		}

		/// <summary>
		/// The Advanced Build options page (the page reflects on the field AdvancedBuild): the build
		/// log mode of the IDE, and the milliseconds after a build before the advanced build log
		/// window turns to its page again (0: it does not).
		/// </summary>
		public class AdvancedBuildSettings
		{
			public Backend.Subsystems.ProjectBuildLogMode BuildLogMode;
			public int BuildWindowReactivationTimeout;
		}

		/// <summary>
		/// The AI options page (the page reflects on the field AI): the size limit of the code that one
		/// request to the AI may carry, and the ';'-separated symbols left out of the code it is
		/// shown (the C/C++ error tracker turns both into the code trimming settings).
		/// </summary>
		public class AISettings
		{
			public int CodeSizeLimitPerRequest;
			public string ExcludedSymbols;
		}

		public CommonSettings Common = new CommonSettings();
		public AdvancedBuildSettings AdvancedBuild = new AdvancedBuildSettings();
		public GardaTec.Terminal.GlobalSmartTerminalPreferences SmartTerminal = new GardaTec.Terminal.GlobalSmartTerminalPreferences();
		public AISettings AI = new AISettings();
		public AndroidSettings Android = new AndroidSettings();
		public EmbeddedSettings Embedded = new EmbeddedSettings();
		public TracingSettings Tracing = new TracingSettings();
		public CMakeSettings CMake = new CMakeSettings();
		public XilinxSettings Xilinx = new XilinxSettings();
		public CCacheSettings CCache = new CCacheSettings();
		public VisualGDB.Backend.Arduino.ArduinoSettings Arduino = new VisualGDB.Backend.Arduino.ArduinoSettings();

		[XmlIgnore]
		public string FileName;

		public static string DefaultFileName => Path.Combine(AppHost.DataDirectory, "Settings.xml");

		public VisualGDBSettings()
		{
			Xilinx._Owner = this;
		}

		/// <summary>
		/// With load set, the settings come from the user's settings file (the defaults where it
		/// is missing or cannot be read); otherwise they are the defaults.
		/// </summary>
		public VisualGDBSettings(bool load)
			: this()
		{
			FileName = DefaultFileName;
			if (!load || !File.Exists(FileName))
				return;

			VisualGDBSettings stored;
			try
			{
				stored = BSPEngine.XmlTools.LoadObject<VisualGDBSettings>(FileName);
			}
			catch (Exception ex)
			{
				Diagnostics2.Log.Error(ex, "cannot read " + FileName);
				return;
			}

			Common = stored.Common ?? Common;
			AdvancedBuild = stored.AdvancedBuild ?? AdvancedBuild;
			SmartTerminal = stored.SmartTerminal ?? SmartTerminal;
			AI = stored.AI ?? AI;
			Android = stored.Android ?? Android;
			Embedded = stored.Embedded ?? Embedded;
			Tracing = stored.Tracing ?? Tracing;
			CMake = stored.CMake ?? CMake;
			Xilinx = stored.Xilinx ?? Xilinx;
			Xilinx._Owner = this;
			CCache = stored.CCache ?? CCache;
			Arduino = stored.Arduino ?? Arduino;
		}

		public void Save()
		{
			string file = FileName ?? DefaultFileName;
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			BSPEngine.XmlTools.SaveObject(this, file);
		}

		/// <summary>
		/// Puts the proxy of the Other settings into the environment of this process (the IDE),
		/// which the tools it starts inherit: http_proxy and/or https_proxy as ProxyVariable says,
		/// with the credentials when a user name is set. No proxy or None leaves the environment as
		/// it is.
		/// </summary>
		public void UpdateVSEnvironment()
		{
			var other = Common.Other;
			if (string.IsNullOrEmpty(other.Proxy) || other.ProxyVariable == ProxyExportMode.None)
				return;

			string proxy = other.Proxy;
			if (!string.IsNullOrEmpty(other.ProxyUserName))
				proxy = other.ProxyUserName + ":" + other.ProxyPassword + "@" + proxy;

			if (other.ProxyVariable == ProxyExportMode.Both || other.ProxyVariable == ProxyExportMode.HTTP)
				Environment.SetEnvironmentVariable("http_proxy", proxy);
			if (other.ProxyVariable == ProxyExportMode.Both || other.ProxyVariable == ProxyExportMode.HTTPS)
				Environment.SetEnvironmentVariable("https_proxy", proxy);
		}

		/// <summary>
		/// The options pages (Tools > Options) show every settings field.
		/// </summary>
		public bool ShouldSkipReflectingField(System.Reflection.FieldInfo fld) => false;

		/// <summary>
		/// The defaults that the options pages compare the values with.
		/// </summary>
		public object GetDefaultSettings() => new VisualGDBSettings();

		/// <summary>
		/// Reads a ';'-separated list of colors given by name ("Red") or in HTML form ("#FF8000");
		/// entries that are no color are skipped.
		/// </summary>
		public static Color[] ParseColorList(string list)
		{
			var result = new List<Color>();
			foreach (var item in (list ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
			{
				try
				{
					var color = ColorTranslator.FromHtml(item.Trim());
					if (!color.IsEmpty)
						result.Add(color);
				}
				catch (Exception)
				{
				}
			}

			return result.ToArray();
		}
	}
}
