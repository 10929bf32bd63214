using BSPEngine;
using Dravidor;
using Dravidor.GUI.Portable.Dialogs;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Wizard.Windows;
using ZalmeZa.Commands;

namespace VisualGDB.WPF.Wizards.Linux
{
	internal partial class LinuxTargetPage : System.Windows.Controls.UserControl
	{
		/// <summary>
		/// The state of the page: how the project is built (on a Linux machine over the network,
		/// on Windows with a cross-compiler, or in the Windows Subsystem for Linux), with which
		/// toolchain, and where it is deployed and debugged. The choices are kept in the wizard's
		/// registry keys and offered again the next time.
		/// </summary>
		public partial class ControllerImpl : WizardPageController
		{
			// CrossCompile: 0 build on Linux, 1 on Windows, 2 in WSL.
			readonly RegistryKey _GeneralRegKey = new RegistryKey(@"Wizards\Linux");
			// Default value: the last build computer; "<toolchain>@<host>": the deployment computer.
			readonly RegistryKey _RegKey = new RegistryKey(@"Wizards\Linux\DeploymentComputers");
			// Per deployment host: the deployment directory.
			readonly RegistryKey _DirRegKey = new RegistryKey(@"Wizards\Linux\DeploymentDirectories");
			// Per deployment host: whether the deployment settings are tested.
			readonly RegistryKey _AutoTestKey = new RegistryKey(@"Wizards\Linux\AutoTestSettings");

			IToolchainValidator _ProjectHelper;
			string _ProjectDir;
			CLanguageStandard _LanguageStd;
			bool _UseMSBuild, _UseNinja;
			TestableLinuxPackage[] _RequiredPackages;
			CompilerSpecsProvider.ToolchainTestResult _ToolchainTestResult;
			ToolFlags _ToolFlags = ToolFlags.Default;

			/// <summary>
			/// The result of the toolchain test that the commit ran (or kept), for the wizard's
			/// project settings.
			/// </summary>
			public CompilerSpecsProvider.ToolchainTestResult ToolchainTestResult => _ToolchainTestResult;

			void Set<T>(ref T field, T value, string name)
			{
				if (Equals(field, value))
					return;
				field = value;
				OnPropertyChanged(name);
			}

			bool _BuildOnLinux, _BuildOnWindows, _UseLXSS, _BuildOnWindowsEnabled = true;
			public bool BuildOnLinux { get => _BuildOnLinux; set => Set(ref _BuildOnLinux, value, nameof(BuildOnLinux)); }
			public bool BuildOnWindows { get => _BuildOnWindows; set => Set(ref _BuildOnWindows, value, nameof(BuildOnWindows)); }
			public bool UseLXSS { get => _UseLXSS; set => Set(ref _UseLXSS, value, nameof(UseLXSS)); }
			public bool BuildOnWindowsEnabled { get => _BuildOnWindowsEnabled; set => Set(ref _BuildOnWindowsEnabled, value, nameof(BuildOnWindowsEnabled)); }

			bool _ShowBuildSettingsLink;
			string _BuildSettingsConfigText;
			public bool ShowBuildSettingsLink { get => _ShowBuildSettingsLink; set => Set(ref _ShowBuildSettingsLink, value, nameof(ShowBuildSettingsLink)); }
			public string BuildSettingsConfigText { get => _BuildSettingsConfigText; set => Set(ref _BuildSettingsConfigText, value, nameof(BuildSettingsConfigText)); }

			RemoteHostSettings _BuildComputer, _CrossDeploymentComputer, _DeploymentComputer;
			public RemoteHostSettings BuildComputer { get => _BuildComputer; set => Set(ref _BuildComputer, value, nameof(BuildComputer)); }
			public RemoteHostSettings CrossDeploymentComputer { get => _CrossDeploymentComputer; set => Set(ref _CrossDeploymentComputer, value, nameof(CrossDeploymentComputer)); }
			public RemoteHostSettings DeploymentComputer { get => _DeploymentComputer; set => Set(ref _DeploymentComputer, value, nameof(DeploymentComputer)); }

			string _CrossDeploymentTarget, _RemoteDeploymentPath;
			public string CrossDeploymentTarget { get => _CrossDeploymentTarget; set => Set(ref _CrossDeploymentTarget, value, nameof(CrossDeploymentTarget)); }
			public string RemoteDeploymentPath { get => _RemoteDeploymentPath; set => Set(ref _RemoteDeploymentPath, value, nameof(RemoteDeploymentPath)); }

			bool _AutoTestSettings = true, _UseGdbserver, _RemoteToolchainEnabled;
			public bool AutoTestSettings { get => _AutoTestSettings; set => Set(ref _AutoTestSettings, value, nameof(AutoTestSettings)); }
			public bool UseGdbserver { get => _UseGdbserver; set => Set(ref _UseGdbserver, value, nameof(UseGdbserver)); }
			public bool RemoteToolchainEnabled { get => _RemoteToolchainEnabled; set => Set(ref _RemoteToolchainEnabled, value, nameof(RemoteToolchainEnabled)); }

			public ExecutionContext[] WSLDistros { get; } = AppHost.WslDistributions.GetDistributions(true);
			ExecutionContext _SelectedWSLDistro;
			public ExecutionContext SelectedWSLDistro { get => _SelectedWSLDistro; set => Set(ref _SelectedWSLDistro, value, nameof(SelectedWSLDistro)); }

			SessionLayout _DebugLayout;
			public SessionLayout DebugLayout { get => _DebugLayout; set => Set(ref _DebugLayout, value, nameof(DebugLayout)); }

			ToolchainSelectionController _RemoteToolchainController, _CrossToolchainController, _LXSSToolchainController;

			/// <summary>
			/// Swaps the toolchain list of one build mode; a new selection in the list is
			/// announced as a change of that mode's toolchain (toolchainName).
			/// </summary>
			void SetController(ref ToolchainSelectionController field, ToolchainSelectionController value, string controllerName, string toolchainName)
			{
				if (field == value)
					return;
				field = value;
				if (value != null)
					value.PropertyChanged += (s, e) =>
					{
						if (e.PropertyName == nameof(ToolchainSelectionController.SelectedToolchain))
							OnPropertyChanged(toolchainName);
					};
				OnPropertyChanged(controllerName);
				OnPropertyChanged(toolchainName);
			}

			public ToolchainSelectionController RemoteToolchainController
			{
				get => _RemoteToolchainController;
				set => SetController(ref _RemoteToolchainController, value, nameof(RemoteToolchainController), nameof(RemoteToolchain));
			}

			public ToolchainSelectionController CrossToolchainController
			{
				get => _CrossToolchainController;
				set => SetController(ref _CrossToolchainController, value, nameof(CrossToolchainController), nameof(CrossToolchain));
			}

			public ToolchainSelectionController LXSSToolchainController
			{
				get => _LXSSToolchainController;
				set => SetController(ref _LXSSToolchainController, value, nameof(LXSSToolchainController), nameof(LXSSToolchain));
			}

			public ManagedToolchain RemoteToolchain => _RemoteToolchainController?.SelectedToolchain as ManagedToolchain;
			public ManagedToolchain CrossToolchain => _CrossToolchainController?.SelectedToolchain as ManagedToolchain;
			public ManagedToolchain LXSSToolchain => _LXSSToolchainController?.SelectedToolchain as ManagedToolchain;

			/// <summary>
			/// Tests the toolchain of the chosen build mode on the machine that builds (gcc, g++,
			/// gdb and make, with the page's flags) and keeps the result for the commit.
			/// </summary>
			void TestCurrentSettings()
			{
				ManagedToolchain toolchain = BuildOnWindows ? CrossToolchain : UseLXSS ? LXSSToolchain : RemoteToolchain;
				if (toolchain == null)
					return;
				RemoteHostSettings host = BuildOnWindows ? null : UseLXSS ? SelectedWSLDistro?.GetHostSettings() : BuildComputer;
				ToolFlags flags = _ToolFlags;
				_ToolchainTestResult = AppHost.ActionRunner.RunItemized(progress =>
				{
					using (CommandRunner2 runner = AppHost.ActionRunner.Connections.Connect(host, ConnectionMode.Command, progress))
					{
						var info = toolchain.Evaluate(null, default(EvaluationContext2));
						return new CompilerSpecsProvider(runner, new BuildLogSink(), info, flags).TestToolchain(progress);
					}
				}, "Testing the toolchain", null, "Testing gcc", "Testing g++", "Testing gdb", "Testing make");
			}

			/// <summary>
			/// The cross-compilers of this machine are listed the first time building on Windows
			/// is chosen.
			/// </summary>
			void FillWindowsToolchainListIfNeeded()
			{
				if (CrossToolchainController == null)
					CrossToolchainController = new ToolchainSelectionController(new ToolchainFilter(ToolchainType.Linux), ToolchainSelectionDefaults.Default);
			}
		}
	}
}
