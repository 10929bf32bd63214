using System;
using System.Windows;
using System.Windows.Controls;
using BSPEngine;
using Dravidor.GUI.Portable.Dialogs;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Wizard.Windows;
using ZalmeZa.Commands;

namespace VisualGDB.WPF.Wizards.Windows
{
	/// <summary>
	/// Interaction logic for WindowsToolchainSelectionPage.xaml: the page of the Windows wizard where
	/// the user picks the MinGW/Cygwin toolchain; it is tested on this machine when the page is left.
	/// </summary>
	internal partial class WindowsToolchainSelectionPage : UserControl
	{
		public WindowsToolchainSelectionPage()
		{
			InitializeComponent();
			DataContext = Controller = new ControllerImpl(this);
		}

		public ControllerImpl Controller { get; }

		public class ControllerImpl : WizardPageController
		{
			IToolchainValidator _BuildHelper;
			CLanguageStandard _LanguageStandard;
			CompilerSpecsProvider.ToolchainTestResult _ToolchainTestResult;

			public ControllerImpl(UIElement control) : base(control, "Toolchain")
			{
				ToolchainController = new ToolchainSelectionController(new ToolchainFilter(ToolchainType.Windows), ToolchainSelectionDefaults.Default);
				// A test result belongs to the toolchain it was made with.
				ToolchainController.PropertyChanged += (s, e) =>
				{
					if (e.PropertyName == nameof(ToolchainSelectionController.SelectedToolchain))
					{
						_ToolchainTestResult = null;
						RaiseInputsValidChangedEvent();
					}
				};
			}

			public ToolchainSelectionController ToolchainController { get; }

			public ManagedToolchain SelectedToolchain => ToolchainController.SelectedToolchain as ManagedToolchain;

			/// <summary>
			/// The result of the last toolchain test (gcc, g++, gdb and make with the page's flags);
			/// null until the page was left forward.
			/// </summary>
			public CompilerSpecsProvider.ToolchainTestResult ToolchainTestResult => _ToolchainTestResult;

			/// <summary>
			/// The build-system settings that the build helper makes (a CMake configuration); null
			/// without a helper.
			/// </summary>
			public GlobalFlagsSettings BuildSubsystemSettings => _BuildHelper?.CreateDefinition();

			/// <summary>
			/// The language standard of the new sources: its flag is added to the flags the
			/// toolchain is tested with.
			/// </summary>
			public CLanguageStandard LanguageStandard
			{
				get => _LanguageStandard;
				set
				{
					_LanguageStandard = value;
					_ToolchainTestResult = null;
					OnPropertyChanged(nameof(LanguageStandard));
				}
			}

			public string BuildSettingsConfigText => _BuildHelper?.Identifier;

			public Visibility BuildSettingsVisibility => _BuildHelper?.Identifier != null ? Visibility.Visible : Visibility.Collapsed;

			/// <summary>
			/// Sets the helper of the build system picked on the project type page (null for make
			/// and MSBuild). The toolchain is tested the same way for an MSBuild project
			/// (useMSBuild), whose build settings come from MSBuild rather than a helper.
			/// </summary>
			public void SetBuildHelper(IToolchainValidator helper, bool useMSBuild)
			{
				_BuildHelper = helper;
				_ToolchainTestResult = null;
				OnPropertyChanged(nameof(BuildSettingsConfigText));
				OnPropertyChanged(nameof(BuildSettingsVisibility));
			}

			public override string CheckInputsAndReturnErrorIfAny()
			{
				if (SelectedToolchain == null)
					return "Please select a toolchain.";
				return base.CheckInputsAndReturnErrorIfAny();
			}

			/// <summary>
			/// Tests the toolchain on this machine when the page is left forward (once per choice);
			/// a toolchain that rejects the language standard is kept only when the user agrees.
			/// </summary>
			public override void CommitPage(PageCommitMode commitMode)
			{
				if (commitMode == PageCommitMode.NextPageSelected && _ToolchainTestResult == null && SelectedToolchain != null)
				{
					var toolchain = SelectedToolchain;
					ToolFlags flags = ToolFlags.Default;
					_LanguageStandard?.Apply(ref flags);
					_ToolchainTestResult = AppHost.ActionRunner.RunItemized(progress =>
					{
						using (CommandRunner2 runner = AppHost.ActionRunner.Connections.Connect(null, ConnectionMode.Command, progress))
						{
							var info = toolchain.Evaluate(null, default(EvaluationContext2));
							return new CompilerSpecsProvider(runner, new BuildLogSink(), info, flags).TestToolchain(progress);
						}
					}, "Testing the toolchain", null, "Testing gcc", "Testing g++", "Testing gdb", "Testing make");

					if (_ToolchainTestResult?.RetryFixedFlags == true && !Dialogs2.AskYesNo($"The selected toolchain does not support the {_LanguageStandard?.Name} language standard. Do you want to create the project anyway?"))
					{
						_ToolchainTestResult = null;
						throw new OperationCanceledException();
					}
				}
				base.CommitPage(commitMode);
			}
		}
	}
}
