using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using BSPEngine;
using Dravidor.GUI.Portable.Dialogs;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.GUI.Portable.Embedded;
using VisualGDB.Wizard.Portable.Embedded;
using VisualGDB.Wizard.Windows;

namespace VisualGDB.WPF.Wizards.Embedded
{
	/// <summary>
	/// The device page of the embedded project wizard: the toolchain, and the device picked from the
	/// devices of the BSPs installed for it, from the devices used before, entered by hand or made
	/// by a smart configurator. InitializeFromTemplate sets the page up for a new, imported or
	/// template-based project; CommitPage tests the toolchain for the device; MCUSettings hands the
	/// choice on.
	/// </summary>
	partial class EmbeddedMCUSelectionPage : UserControl
	{
		public readonly ControllerImpl Controller;

		public EmbeddedMCUSelectionPage(IWritableValueSource<EmbeddedProjectWizardPreferences> preferences)
		{
			DataContext = Controller = new ControllerImpl(this, preferences);
		}

		public partial class ControllerImpl : WizardPageController
		{
			readonly IWritableValueSource<EmbeddedProjectWizardPreferences> _Preferences;

			readonly ToolFlags _DefaultToolFlags = new ToolFlags();
			ToolFlags _ToolFlags = new ToolFlags();
			CLanguageStandard _LanguageStandard;
			ImportedExternalProject _ImportedProject;
			string _ProjectDir, _ProjectName;
			bool _ProjectAlreadySupportsTargetDevice, _IsStandaloneTemplate, _IsImportingTemplate;
			NewEmbeddedProjectSubsystem _Subsystem;
			ManagedToolchain _SelectedToolchain;
			ConfigurationResult.ProbeState _ToolchainTestResult;
			string _LastUsedSmartConfiguratorID, _LastUsedSmartConfiguratorDirectory;

			ToolchainSelectionController _ToolchainController;
			SmartConfiguratorSelectionModel _SmartConfigurators;
			MCUViewMode[] _SupportedMCUSources = new MCUViewMode[0];
			MCUViewMode _SelectedMCUSource;
			LoadedBSP.LoadedMCU[] _MCUs = new LoadedBSP.LoadedMCU[0];
			LoadedBSP.ConfiguredMCU _MCUFromList;
			MCU _ManualMCU;
			string _MCURegex;

			public ControllerImpl(UIElement control, IWritableValueSource<EmbeddedProjectWizardPreferences> preferences)
				: base(control, "Device Selection")
			{
				_Preferences = preferences;
			}

			/// <summary>
			/// Set by a wizard that makes no build of its own before the project is made (the
			/// toolchain is not tested on commit).
			/// </summary>
			public bool SuppressToolchainTesting { get; set; }

			/// <summary>
			/// Raised with the device property values that an imported project carries.
			/// </summary>
			public event Action<Dictionary<string, string>> ApplyMCUConfiguration;

			public DeviceFavoriteStore FavoriteDeviceManager { get; private set; }

			public bool IsAdvancedCMake => _Subsystem == NewEmbeddedProjectSubsystem.CMake;

			/// <summary>
			/// The selected toolchain is the Cosmic STM8 compiler (ToolchainSubtype.CXSTM8), which
			/// only MSBuild projects build.
			/// </summary>
			bool IsIXVIRO8 => _SelectedToolchain?.BSPToolchain?.Toolchain?.Subtype == ToolchainSubtype.CXSTM8;

			public ToolchainSelectionController ToolchainController
			{
				get => _ToolchainController;
				private set
				{
					if (_ToolchainController != null)
						_ToolchainController.PropertyChanged -= OnToolchainControllerChanged;
					_ToolchainController = value;
					if (_ToolchainController != null)
						_ToolchainController.PropertyChanged += OnToolchainControllerChanged;
					OnPropertyChanged(nameof(ToolchainController));
					OnSelectedToolchainChanged();
				}
			}

			void OnToolchainControllerChanged(object sender, PropertyChangedEventArgs e)
			{
				if (e.PropertyName == nameof(ToolchainSelectionController.SelectedToolchain))
					OnSelectedToolchainChanged();
			}

			/// <summary>
			/// A new toolchain has other BSPs and needs a new test; the smart configurator runs
			/// again for it.
			/// </summary>
			void OnSelectedToolchainChanged()
			{
				_SelectedToolchain = _ToolchainController?.SelectedToolchain as ManagedToolchain;
				_ToolchainTestResult = null;
				SmartConfigurators?.UpdateSelectedToolchain(_SelectedToolchain);
				UpdateMCUList(null);
			}

			public SmartConfiguratorSelectionModel SmartConfigurators
			{
				get => _SmartConfigurators;
				set { _SmartConfigurators = value; OnPropertyChanged(nameof(SmartConfigurators)); }
			}

			public MCUViewMode[] SupportedMCUSources
			{
				get => _SupportedMCUSources;
				private set { _SupportedMCUSources = value; OnPropertyChanged(nameof(SupportedMCUSources)); }
			}

			/// <summary>
			/// The smart configurator list is made when it is first shown, for the project's folder
			/// and the selected toolchain.
			/// </summary>
			public MCUViewMode SelectedMCUSource
			{
				get => _SelectedMCUSource;
				set
				{
					_SelectedMCUSource = value;
					if (value == MCUViewMode.SmartConfigurators && SmartConfigurators == null)
						SmartConfigurators = new SmartConfiguratorSelectionModel(_Preferences, _ProjectDir, _SelectedToolchain, _ProjectName, _ProjectAlreadySupportsTargetDevice);
					OnPropertyChanged(nameof(SelectedMCUSource));
					OnPropertyChanged(nameof(UsingSmartConfigurator));
					RaiseInputsValidChangedEvent();
				}
			}

			public bool UsingSmartConfigurator => SelectedMCUSource == MCUViewMode.SmartConfigurators;

			ISDKImporter[] _AllImporters;

			/// <summary>
			/// The SDK importers that can make a BSP for the selected toolchain (the plug-ins are
			/// loaded once for the page).
			/// </summary>
			public ExternalImporterWrapper[] Importers
			{
				get
				{
					if (_AllImporters == null)
						_AllImporters = AppHost.FrameworkCatalog.LoadSDKImporters().ToArray();
					var toolchain = _SelectedToolchain?.BSPToolchain;
					return _AllImporters.Where(i => toolchain == null || i.IsCompatibleWithToolchain(toolchain)).Select(i => new ExternalImporterWrapper(i)).ToArray();
				}
			}

			/// <summary>
			/// Only devices whose ID matches (an imported project names the devices it supports).
			/// </summary>
			public string MCURegex
			{
				get => _MCURegex;
				set { _MCURegex = value; UpdateMCUList(null); }
			}

			/// <summary>
			/// The devices of the BSPs installed for the selected toolchain.
			/// </summary>
			public LoadedBSP.LoadedMCU[] MCUs
			{
				get => _MCUs;
				private set { _MCUs = value; OnPropertyChanged(nameof(MCUs)); }
			}

			public LoadedBSP.ConfiguredMCU MCUFromList
			{
				get => _MCUFromList;
				set { _MCUFromList = value; OnPropertyChanged(nameof(MCUFromList)); RaiseInputsValidChangedEvent(); }
			}

			/// <summary>
			/// The device entered by hand (or the one an in-place template holds).
			/// </summary>
			public MCU ManualMCU
			{
				get => _ManualMCU;
				set { _ManualMCU = value; OnPropertyChanged(nameof(ManualMCU)); RaiseInputsValidChangedEvent(); }
			}

			/// <summary>
			/// The device of the selected source; null while none is picked.
			/// </summary>
			public LoadedBSP.ConfiguredMCU SelectedMCU
			{
				get
				{
					switch (SelectedMCUSource)
					{
						case MCUViewMode.SmartConfigurators:
							return SmartConfigurators?.ComputedMCU;
						case MCUViewMode.Manual:
							if (ManualMCU == null)
								return null;
							var bsp = new LoadedBSP { Toolchain = _SelectedToolchain?.BSPToolchain, BSP = new BoardSupportPackage { PackageID = "com.visualgdb.bsp.in-place", SupportedMCUs = new[] { ManualMCU } }, Directory = _ProjectDir };
							return new LoadedBSP.ConfiguredMCU(new LoadedBSP.LoadedMCU { BSP = bsp, ExpandedMCU = ManualMCU }, null);
						default:
							return MCUFromList;
					}
				}
			}

			/// <summary>
			/// Lists the devices of the BSPs for the selected toolchain, keeping the device picked
			/// before when the new list has a device of the same ID (a device that a template names
			/// by ID only becomes the listed one).
			/// </summary>
			internal void UpdateMCUList(string bspIdHint)
			{
				var toolchain = _SelectedToolchain?.BSPToolchain;
				if (toolchain == null)
				{
					MCUs = new LoadedBSP.LoadedMCU[0];
					return;
				}

				var filter = string.IsNullOrEmpty(MCURegex) ? null : new Regex(MCURegex, RegexOptions.IgnoreCase);
				MCUs = AppHost.FrameworkCatalog.GetBspsForToolchain(toolchain, bspIdHint)
					.SelectMany(b => b.MCUs)
					.Where(m => filter == null || filter.IsMatch(m.ExpandedMCU?.ID ?? ""))
					.ToArray();

				var previous = MCUFromList;
				if (previous != null)
				{
					var match = MCUs.FirstOrDefault(m => m.ExpandedMCU?.ID == previous.ExpandedMCU?.ID);
					MCUFromList = match == null ? null : new LoadedBSP.ConfiguredMCU(match, previous.Configuration);
				}
			}

			/// <summary>
			/// A blank or imported project names no toolchain, so the toolchain list starts at the
			/// one chosen last time for this kind of toolchain (a template names its own).
			/// </summary>
			ToolchainSelectionDefaults ComputeToolchainRequest() => ToolchainSelectionDefaults.Default;

			/// <summary>
			/// Drops the flags that the selected device's family sets itself (its -mcpu, -mthumb
			/// and FPU options), so a template made for another device does not carry them.
			/// </summary>
			void RemoveIncompatibleToolFlags()
			{
				var familyFlags = SelectedMCU?.ExpandedMCU?.CompilationFlags;
				if (familyFlags?.COMMONFLAGS == null || _ToolFlags?.COMMONFLAGS == null)
					return;
				var own = new HashSet<string>(familyFlags.COMMONFLAGS.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(f => f.Split('=')[0]));
				_ToolFlags.COMMONFLAGS = string.Join(" ", _ToolFlags.COMMONFLAGS.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Where(f => !own.Contains(f.Split('=')[0])));
			}

			/// <summary>
			/// The toolchain and device as the rest of the wizard takes them.
			/// </summary>
			public VisualGDB.Wizard.Embedded.EmbeddedMCUSettings MCUSettings => new VisualGDB.Wizard.Embedded.EmbeddedMCUSettings
			{
				SelectedToolchain = _SelectedToolchain,
				ToolchainTestResult = _ToolchainTestResult,
				SelectedMCU = SelectedMCU,
				ToolFlags = _ToolFlags,
				SmartConfiguratorResult = UsingSmartConfigurator && SmartConfigurators != null ? SmartConfigurators.Complete() : default(SmartConfiguratorRunResult),
			};

			public override string CheckInputsAndReturnErrorIfAny()
			{
				if (_SelectedToolchain == null)
					return "Please select a toolchain.";
				if (UsingSmartConfigurator)
					return SmartConfigurators?.CheckInputs() ?? "Please select a smart configurator";
				if (SelectedMCU == null)
					return "Please select an MCU to continue.";
				return null;
			}
		}
	}
}
