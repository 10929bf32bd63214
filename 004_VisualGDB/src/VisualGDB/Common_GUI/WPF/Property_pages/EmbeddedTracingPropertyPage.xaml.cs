/*
 * Drives the "Software Tracing" project property page, which edits the software-tracing part of an
 * embedded debug settings object. Stub creates the page, and the page forwards its UI events to
 * ControllerImpl. ControllerImpl reads the built ELF output to offer sections, data symbols,
 * debugging drivers and tracepoint mechanisms as choices. ImportSettings maps an
 * EmbeddedSoftwareTracingSettings object onto bindable properties, and ExportSettings, through
 * UpdateTracingSettings, rebuilds one from them and validates it. Edits made outside an import
 * raise SettingsChanged, and TryUpdateProjectContext re-imports the last settings after reloading
 * the image.
 */
using BSPEngine;
using Dravidor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.Backend.Subsystems.Debugging;
using System.Web.UI;
using System.Windows.Markup;
using Path = System.IO.Path;
using File = System.IO.File;
using Directory = System.IO.Directory;
using VisualGDBExtensibility;
using System.Windows.Media;
using VisualGDB.Properties;

using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows.Forms;
using MeldeTia.Tools;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Common_GUI.WPF.Property_pages;
using Dravidor.GUI.WPF.Basics;
using FilterItemEventArgs = Dravidor.GUI.WPF.Controls.ComboBoxes.SearchableComboBox.FilterItemEventArgs;

namespace VisualGDB.Common_GUI.WPF.Property_pages
{
	internal partial class EmbeddedTracingPropertyPage : System.Windows.Controls.UserControl
	{
		public EmbeddedTracingPropertyPage()
		{
			// The controller is created before InitializeComponent, so Controller is already
			// non-null while the XAML is loaded and bound.
			Controller = new ControllerImpl(this);
			InitializeComponent();
		}

		public ControllerImpl Controller { get; }

		private void SearchableComboBox_FilterItem(object sender, FilterItemEventArgs e)
		{
			Controller.FilterItem(e);
		}

		private void EnableRelocationRecords_Click(object sender, RoutedEventArgs e)
		{
			Controller.EnableRelocationRecords();
		}

		private void TestLayout_Click(object sender, RoutedEventArgs e)
		{
			Controller.ComputeLayout();
		}

		private void ShowHelp_Click(object sender, RoutedEventArgs e)
		{
			HelpTopics.OpenHelpTopic(HelpTopics.HelpTopic.SoftwareTracing);
		}

		/// <summary>
		/// Holds the page state as observable properties. The ELF-derived lists (Sections,
		/// DataSymbols, BufferDataSymbols, PossibleVectorTables, Drivers) are filled by
		/// TryUpdateProjectContext. The current selections are filled by ImportSettings and read
		/// back by UpdateTracingSettings.
		/// </summary>
		public class ControllerImpl : ObservableBase, IComponentHost2, IProjectChangeRequester, GatedTextValue.IGatedTextValueClient
		{
			/// <summary>
			/// True only while ImportSettings runs. During that time OnSettingsPropertyChanged
			/// raises no SettingsChanged, so loading values does not count as a user edit.
			/// </summary>
			private bool _SettingsImportInProgress;
			private bool _EnableTracing;
			/// <summary>
			/// Kept so that TryUpdateProjectContext can re-apply the same settings after the symbol
			/// and section lists are rebuilt.
			/// </summary>
			private EmbeddedDebugSubsystemSettings _LastImportedSettings;
			/// <summary>
			/// This is the last imported or exported tracing settings object. UpdateTracingSettings
			/// clones it and fills the clone, so fields the page does not edit carry over.
			/// </summary>
			private EmbeddedSoftwareTracingSettings _TracingSettings;
			private bool _InsertInitiallyDisabledTracepoints;
			private bool _AutoStart;
			private BasicStatusMessage _LowLevelError;
			private SectionWrapper[] _Sections;
			private SectionWrapper _LastCodeSection;
			private DataSymbolWrapper[] _DataSymbols;
			private HashSet<string> _FoundSymbolNames;
			private DataSymbolWrapper[] _BufferDataSymbols;
			private DataSymbolWrapper[] _PossibleVectorTables;
			private WorkAreaModeEnum _WorkAreaMode;
			private TraceProgramModeEnum _TraceProgramMode;
			private DataSymbolWrapper _WorkAreaSymbol;
			private DataSymbolWrapper _EndOfStackSymbol;
			private SectionWrapper _LastDataSection;
			private string _WorkAreaSize;
			private DebuggingDriver[] _Drivers;
			private DebuggingDriver _SelectedDriver;
			private DriverConfigurator _TracingDriverConfigurator;
			private System.Xml.XmlElement _TracingDriverConfiguration;
			private DebuggingDriver _DefaultDriver;
			private LoadedBSP.LoadedMCU _MCU;
			private VisualGDBProjectSettings2 _Settings;
			private BuildTarget3 _Project;
			private IDELevelProjectInfoForDebugging _DebuggingInfo;
			private TracepointMechainsmWrapper[] _TracepointMechanisms;
			private TracepointMechainsmWrapper _SelectedTracepointMechanism;

			public ControllerImpl(UIElement control)
			{
				WPFControl = control;
				DynamicMemorySize = new GatedTextValue(this, "2K");
			}

			public bool EnableTracing
			{
				get
				{
					return _EnableTracing;
				}
				set
				{
					_EnableTracing = value;
					OnSettingsPropertyChanged("EnableTracing");
				}
			}

			/// <summary>
			/// Uses plain OnPropertyChanged, so toggling this alone does not raise SettingsChanged.
			/// The same holds for WorkAreaSymbol and the list properties.
			/// </summary>
			public bool InsertInitiallyDisabledTracepoints
			{
				get
				{
					return _InsertInitiallyDisabledTracepoints;
				}
				set
				{
					_InsertInitiallyDisabledTracepoints = value;
					OnPropertyChanged("InsertInitiallyDisabledTracepoints");
				}
			}

			public bool AutoStart
			{
				get
				{
					return _AutoStart;
				}
				set
				{
					_AutoStart = value;
					OnSettingsPropertyChanged("AutoStart");
				}
			}

			/// <summary>
			/// Always notifies bindings. SettingsChanged is raised only outside an import.
			/// </summary>
			public void OnSettingsPropertyChanged(string name)
			{
				OnPropertyChanged(name);
				if (!_SettingsImportInProgress)
					SettingsChanged?.Invoke(this, EventArgs.Empty);
			}

			public BasicStatusMessage LowLevelError
			{
				get
				{
					return _LowLevelError;
				}
				set
				{
					_LowLevelError = value;
					OnPropertyChanged("LowLevelError");
				}
			}

			public SectionWrapper[] Sections
			{
				get
				{
					return _Sections;
				}
				set
				{
					_Sections = value;
					OnPropertyChanged("Sections");
				}
			}

			public SectionWrapper LastCodeSection
			{
				get
				{
					return _LastCodeSection;
				}
				set
				{
					_LastCodeSection = value;
					OnSettingsPropertyChanged("LastCodeSection");
				}
			}

			public DataSymbolWrapper[] DataSymbols
			{
				get
				{
					return _DataSymbols;
				}
				private set
				{
					_DataSymbols = value;
					OnPropertyChanged("DataSymbols");
				}
			}

			public DataSymbolWrapper[] BufferDataSymbols
			{
				get
				{
					return _BufferDataSymbols;
				}
				set
				{
					_BufferDataSymbols = value;
					OnPropertyChanged("BufferDataSymbols");
				}
			}

			public DataSymbolWrapper[] PossibleVectorTables
			{
				get
				{
					return _PossibleVectorTables;
				}
				set
				{
					_PossibleVectorTables = value;
					OnPropertyChanged("PossibleVectorTables");
				}
			}

			public WorkAreaModeEnum WorkAreaMode
			{
				get
				{
					return _WorkAreaMode;
				}
				set
				{
					_WorkAreaMode = value;
					OnSettingsPropertyChanged("WorkAreaMode");
				}
			}

			public TraceProgramModeEnum TraceProgramMode
			{
				get
				{
					return _TraceProgramMode;
				}
				set
				{
					_TraceProgramMode = value;
					OnSettingsPropertyChanged("TraceProgramMode");
				}
			}

			public DataSymbolWrapper WorkAreaSymbol
			{
				get
				{
					return _WorkAreaSymbol;
				}
				set
				{
					_WorkAreaSymbol = value;
					OnPropertyChanged("WorkAreaSymbol");
				}
			}

			public DataSymbolWrapper EndOfStackSymbol
			{
				get
				{
					return _EndOfStackSymbol;
				}
				set
				{
					_EndOfStackSymbol = value;
					OnSettingsPropertyChanged("EndOfStackSymbol");
				}
			}

			public SectionWrapper LastDataSection
			{
				get
				{
					return _LastDataSection;
				}
				set
				{
					_LastDataSection = value;
					OnSettingsPropertyChanged("LastDataSection");
				}
			}

			public string WorkAreaSize
			{
				get
				{
					return _WorkAreaSize;
				}
				set
				{
					_WorkAreaSize = value;
					OnSettingsPropertyChanged("WorkAreaSize");
				}
			}

			public GatedTextValue DynamicMemorySize { get; }

			public DebuggingDriver[] Drivers
			{
				get
				{
					return _Drivers;
				}
				set
				{
					_Drivers = value;
					OnPropertyChanged("Drivers");
				}
			}

			/// <summary>
			/// Swapping drivers replaces the configurator. The handler is detached from the old
			/// configurator and attached to the new one, so only the current configurator's edits
			/// raise SettingsChanged.
			/// </summary>
			public DebuggingDriver SelectedDriver
			{
				get
				{
					return _SelectedDriver;
				}
				set
				{
					if (_TracingDriverConfigurator != null)
						_TracingDriverConfigurator.SettingsChanged -= _TracingDriverConfigurator_SettingsChanged;

					_SelectedDriver = value;
					// A null driver leaves no configurator, so TracingDriverConfigurator then
					// returns null.
					_TracingDriverConfigurator = value?.CreateConfigurator(new ConfiguratorContext(_MCU));
					if (_TracingDriverConfigurator != null)
					{
						// The new configurator's settings are deserialized from
						// _TracingDriverConfiguration as the selected driver's SettingsType.
						// ImportSettings therefore sets that field before it assigns
						// SelectedDriver.
						_TracingDriverConfigurator.Settings = BSPEngine.XmlTools.LoadObject(_TracingDriverConfiguration, value.SettingsType, new Type[0]);
						_TracingDriverConfigurator.SettingsChanged += _TracingDriverConfigurator_SettingsChanged;
					}

					OnSettingsPropertyChanged("SelectedDriver");
					OnSettingsPropertyChanged("TracingDriverConfigurator");
				}
			}

			private void _TracingDriverConfigurator_SettingsChanged(object sender, EventArgs e)
			{
				SettingsChanged?.Invoke(this, EventArgs.Empty);
			}

			/// <summary>
			/// Exposes the configurator's presenter for binding. SelectedDriver raises the change
			/// notification under this name.
			/// </summary>
			public object TracingDriverConfigurator
			{
				get
				{
					return _TracingDriverConfigurator?.Presenter;
				}
			}

			public TracepointMechainsmWrapper[] TracepointMechanisms
			{
				get
				{
					return _TracepointMechanisms;
				}
				set
				{
					_TracepointMechanisms = value;
					OnPropertyChanged("TracepointMechanisms");
				}
			}

			public TracepointMechainsmWrapper SelectedTracepointMechanism
			{
				get
				{
					return _SelectedTracepointMechanism;
				}
				set
				{
					// Re-selecting the same mechanism does nothing, so OnShown is not called again
					// and the handler is not attached twice.
					if (value == _SelectedTracepointMechanism)
						return;

					if (_SelectedTracepointMechanism != null)
						_SelectedTracepointMechanism.PropertyChanged -= _SelectedTracepointMechanism_PropertyChanged;

					// OnShown runs before the handler is attached. Defaults that OnShown fills in
					// on a mechanism that was never imported do not raise SettingsChanged through
					// this handler.
					value?.OnShown(this);

					_SelectedTracepointMechanism = value;
					if (_SelectedTracepointMechanism != null)
						_SelectedTracepointMechanism.PropertyChanged += _SelectedTracepointMechanism_PropertyChanged;

					OnSettingsPropertyChanged("SelectedTracepointMechanism");
				}
			}

			private void _SelectedTracepointMechanism_PropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				SettingsChanged?.Invoke(this, EventArgs.Empty);
			}

			public UIElement WPFControl { get; }

			public System.Windows.Forms.Control Control
			{
				get
				{
					return null;
				}
			}

			public PropertyPageAutoSizeMode AutoSizeMode
			{
				get
				{
					return PropertyPageAutoSizeMode.Stretch;
				}
			}

			public event SettingsChangedHandler SettingsChanged;

			/// <summary>
			/// Picks the first known-data entry that matches the symbols found in the image and the
			/// MCU family, or falls back to empty settings. It then fills a missing work area and a
			/// missing static trace program placement. The matched entry is shallow-cloned before
			/// AutoStart and the placements are written.
			/// </summary>
			private EmbeddedSoftwareTracingSettings ComputeDefaultSettings(string[] endOfStackSymbols)
			{
				string familyID = _MCU?.ExpandedMCU?.FamilyID;
				EmbeddedSoftwareTracingSettings settings = KnownDataFiles.SoftwareTracing.Value.AllSettings.FirstOrDefault(x => x.IsMatch(_FoundSymbolNames, familyID))?.Settings?.ShallowClone() ?? new EmbeddedSoftwareTracingSettings();
				settings.AutoStart = true;

				if (settings.WorkArea == null)
				{
					// The default work area goes at the end of RAM, after the first listed data
					// symbol whose name is one of the end-of-stack symbols. If there is none, or
					// DataSymbols is null, EndOfStackSymbol stays null.
					settings.WorkArea = new EmbeddedSoftwareTracingSettings.WorkAreaPlacement.AtEndOfRAM
					{
						EndOfStackSymbol = DataSymbols?.FirstOrDefault(s => endOfStackSymbols.Contains(s.Name))?.Name
					};
				}

				if (settings.StaticTracePrograms == null)
					settings.StaticTracePrograms = new AdditionalAreaPlacement.AfterSection { SectionName = ".text" };

				return settings;
			}

			/// <summary>
			/// Maps the settings onto the UI properties, choosing a work-area mode from the
			/// concrete WorkArea type. When a stored section or symbol name is not in the current
			/// list, a name-only wrapper is appended and selected, so the stored choice is kept and
			/// exported again. The flag is cleared in finally even if the cast or a lookup throws.
			/// </summary>
			public void ImportSettings(object settingsObject, object pendingChanges)
			{
				try
				{
					_SettingsImportInProgress = true;
					EmbeddedDebugSubsystemSettings settings = SettingsCaster.Cast<EmbeddedDebugSubsystemSettings>(settingsObject);
					string[] endOfStackSymbols = MbedSettingsBase.GetEndOfStackSymbols(settings, _MCU?.ExpandedMCU);

					// These are fallback selections, so each mode has a sensible choice even when
					// the stored placement uses a different mode. The WorkArea branches below
					// override the field their own mode uses.
					LastDataSection = Sections?.FirstOrDefault(s => s.Name == ".bss");
					LastCodeSection = Sections?.FirstOrDefault(s => s.Name == ".text");
					EndOfStackSymbol = DataSymbols?.FirstOrDefault(s => endOfStackSymbols.Contains(s.Name));

					_LastImportedSettings = settings;
					// With no stored tracing settings, defaults are computed and used as the
					// starting object.
					_TracingSettings = settings.SoftwareTracingSettings ?? ComputeDefaultSettings(endOfStackSymbols);
					EnableTracing = _TracingSettings.TraceWhileDebugging;
					AutoStart = _TracingSettings.AutoStart;

					// If WorkArea matches none of the three types, WorkAreaMode, WorkAreaSize and
					// the symbol choices keep their previous values.
					if (_TracingSettings.WorkArea is EmbeddedSoftwareTracingSettings.WorkAreaPlacement.WithinSpecificSymbol withinSymbol)
					{
						WorkAreaMode = WorkAreaModeEnum.ExistingSymbol;
						WorkAreaSymbol = BufferDataSymbols?.FirstOrDefault(s => s.Name == withinSymbol.SymbolName);
						if (WorkAreaSymbol == null && withinSymbol.SymbolName != null)
						{
							DataSymbolWrapper symbol = new DataSymbolWrapper(withinSymbol.SymbolName);
							BufferDataSymbols = DataExtensions.AppendSlow(DataExtensions.EnsureNotNull(BufferDataSymbols), symbol).ToArray();
							WorkAreaSymbol = symbol;
						}
					}
					else if (_TracingSettings.WorkArea is EmbeddedSoftwareTracingSettings.WorkAreaPlacement.AtEndOfRAM atEndOfRAM)
					{
						WorkAreaMode = WorkAreaModeEnum.AfterStack;
						EndOfStackSymbol = DataSymbols?.FirstOrDefault(s => s.Name == atEndOfRAM.EndOfStackSymbol);
						if (EndOfStackSymbol == null && atEndOfRAM.EndOfStackSymbol != null)
						{
							DataSymbolWrapper symbol = new DataSymbolWrapper(atEndOfRAM.EndOfStackSymbol);
							DataSymbols = DataExtensions.AppendSlow(DataExtensions.EnsureNotNull(DataSymbols), symbol).ToArray();
							EndOfStackSymbol = symbol;
						}
						// For example, 8192 is shown as "8K".
						WorkAreaSize = FormatSize(atEndOfRAM.WorkAreaSize);
					}
					else if (_TracingSettings.WorkArea is EmbeddedSoftwareTracingSettings.WorkAreaPlacement.AfterData afterData)
					{
						WorkAreaMode = WorkAreaModeEnum.AfterData;
						LastDataSection = Sections?.FirstOrDefault(s => s.Name == afterData.LastSectionName);
						if (LastDataSection == null && afterData.LastSectionName != null)
						{
							SectionWrapper section = new SectionWrapper(afterData.LastSectionName);
							Sections = DataExtensions.AppendSlow(DataExtensions.EnsureNotNull(Sections), section).ToArray();
							LastDataSection = section;
						}
						WorkAreaSize = FormatSize(afterData.WorkAreaSize);
					}

					// Any StaticTracePrograms placement other than AfterSection, including null,
					// selects the WorkArea trace program mode.
					if (_TracingSettings.StaticTracePrograms is AdditionalAreaPlacement.AfterSection afterSection)
					{
						TraceProgramMode = TraceProgramModeEnum.FLASH;
						LastCodeSection = Sections?.FirstOrDefault(s => s.Name == afterSection.SectionName);
						if (LastCodeSection == null && afterSection.SectionName != null)
						{
							SectionWrapper section = new SectionWrapper(afterSection.SectionName);
							Sections = DataExtensions.AppendSlow(DataExtensions.EnsureNotNull(Sections), section).ToArray();
							LastCodeSection = section;
						}
					}
					else
						TraceProgramMode = TraceProgramModeEnum.WorkArea;

					_TracingDriverConfiguration = _TracingSettings.TracingDriverConfiguration;
					// If the stored driver ID is not among the loaded drivers, the default driver
					// reported by the driver loader is selected.
					SelectedDriver = Drivers?.FirstOrDefault(d => d.ID == _TracingSettings.TracingDriverID) ?? _DefaultDriver;

					// TryImportSettings is called on each mechanism in order until one accepts the
					// stored settings. If none accepts, the first mechanism is selected with its
					// own defaults.
					SelectedTracepointMechanism = TracepointMechanisms?.FirstOrDefault(t => t.TryImportSettings(this, _TracingSettings?.TracepointMechanism)) ?? TracepointMechanisms?.FirstOrDefault();

					InsertInitiallyDisabledTracepoints = !_TracingSettings.SkipInitiallyDisabledTracepoints;
					// A size of zero or less is shown as a null effective value. A positive size
					// is formatted the same way as the work area size.
					DynamicMemorySize.EffectiveValue = _TracingSettings.DynamicProgramAreaSize <= 0 ? null : FormatSize(_TracingSettings.DynamicProgramAreaSize);
				}
				finally
				{
					_SettingsImportInProgress = false;
				}
			}

			/// <summary>
			/// Whole multiples of 1024 get a K suffix; other sizes stay as plain byte counts. For
			/// example, 2048 gives "2K", 1500 gives "1500", and 0 gives "0K".
			/// </summary>
			private string FormatSize(int size)
			{
				if (size % 1024 == 0)
					return (size / 1024).ToString() + "K";
				return size.ToString();
			}

			/// <summary>
			/// UpdateTracingSettings may throw a validation message. In that case
			/// SoftwareTracingSettings is not assigned.
			/// </summary>
			public void ExportSettings(object settingsObject, BuildEventArgs ectx)
			{
				EmbeddedDebugSubsystemSettings settings = SettingsCaster.Cast<EmbeddedDebugSubsystemSettings>(settingsObject);
				UpdateTracingSettings();
				settings.SoftwareTracingSettings = _TracingSettings;
			}

			/// <summary>
			/// Builds a new settings object from the UI. validate is true only when tracing is
			/// enabled and the image loaded without error. Without validation, a missing selection
			/// leaves the cloned previous value in place instead of throwing. An unparsable work
			/// area size throws either way.
			/// </summary>
			private void UpdateTracingSettings()
			{
				_TracingSettings = _TracingSettings?.ShallowClone() ?? new EmbeddedSoftwareTracingSettings();
				_TracingSettings.TraceWhileDebugging = EnableTracing;
				_TracingSettings.AutoStart = AutoStart;
				bool validate = EnableTracing && LowLevelError == null;

				if (WorkAreaMode == WorkAreaModeEnum.ExistingSymbol)
				{
					DataSymbolWrapper symbol = WorkAreaSymbol;
					if (symbol != null)
						_TracingSettings.WorkArea = new EmbeddedSoftwareTracingSettings.WorkAreaPlacement.WithinSpecificSymbol { SymbolName = symbol.Name };
					else if (validate)
						throw new Exception("Please specify the symbol to store the traced data");
				}
				else if (WorkAreaMode == WorkAreaModeEnum.AfterStack)
				{
					DataSymbolWrapper symbol = EndOfStackSymbol;
					if (symbol != null)
					{
						var placement = new EmbeddedSoftwareTracingSettings.WorkAreaPlacement.AtEndOfRAM { EndOfStackSymbol = symbol.Name };
						// ParseSize accepts text such as "2K". If it returns null, the size is
						// rejected even when validate is false.
						placement.WorkAreaSize = (int?)KeyValueSplitter.ParseSize(WorkAreaSize) ?? throw new Exception("Invalid work area size");
						_TracingSettings.WorkArea = placement;
					}
					else if (validate)
						throw new Exception("Please specify the end-of-stack symbol");
				}
				else if (WorkAreaMode == WorkAreaModeEnum.AfterData)
				{
					SectionWrapper section = LastDataSection;
					if (section != null)
					{
						var placement = new EmbeddedSoftwareTracingSettings.WorkAreaPlacement.AfterData { LastSectionName = section.Name };
						placement.WorkAreaSize = (int?)KeyValueSplitter.ParseSize(WorkAreaSize) ?? throw new Exception("Invalid work area size");

						// If the data symbol named by the placement's EndSymbolName is in the list
						// and no relocation entry referenced it, export is refused. If the symbol
						// is not found, the check is skipped.
						DataSymbolWrapper endSymbol = DataSymbols?.FirstOrDefault(s => s.Name == placement.EndSymbolName);
						if (endSymbol?.HasRelocations == false)
							throw new Exception("The '" + endSymbol.Name + "' has no relocation records. Placing trace area after it will interfere with the heap. Please enable relocation record generation.");

						_TracingSettings.WorkArea = placement;
					}
					else if (validate)
						throw new Exception("Please specify the last data section");
				}

				_TracingSettings.TracepointMechanism = SelectedTracepointMechanism?.ExportSettings();
				if (_TracingSettings.TracepointMechanism == null && validate)
					throw new Exception("Please select a tracepoint mechanism");

				_TracingSettings.TracingDriverID = _SelectedDriver?.ID;
				// Driver settings are stored as an XML element. ImportSettings later passes this
				// element back into the configurator through SelectedDriver.
				_TracingSettings.TracingDriverConfiguration = BSPEngine.XmlTools.SaveObjectToNode(_TracingDriverConfigurator?.Settings, "TracingDriverConfiguration", false);

				if (TraceProgramMode == TraceProgramModeEnum.WorkArea)
					_TracingSettings.StaticTracePrograms = null;
				else
				{
					SectionWrapper section = LastCodeSection;
					if (section != null)
						_TracingSettings.StaticTracePrograms = new AdditionalAreaPlacement.AfterSection { SectionName = section.Name };
					else if (validate)
						throw new Exception("Please specify the last section in FLASH");
				}

				_TracingSettings.SkipInitiallyDisabledTracepoints = !InsertInitiallyDisabledTracepoints;

				// When the checkbox is cleared, the dynamic area size is written as 0.
				// ImportSettings reads 0 back as a null effective value.
				if (DynamicMemorySize.IsChecked)
				{
					int? size = (int?)KeyValueSplitter.ParseSize(DynamicMemorySize.Text);
					if (size.HasValue)
						_TracingSettings.DynamicProgramAreaSize = size.Value;
					else if (validate)
						throw new Exception("Invalid dynamic area size");
				}
				else
					_TracingSettings.DynamicProgramAreaSize = 0;
			}

			public event OneWayTransformHandler OneWayTransformRequested;
			public event CloseAndRunHandler RequestCloseWindowAndRunProjectAction;

			/// <summary>
			/// Loads the project's built ELF output and rebuilds every choice list from it. Any
			/// failure, including an output that has not been built yet, is shown through
			/// LowLevelError instead of being thrown. The method returns true in both cases.
			/// </summary>
			public bool TryUpdateProjectContext(ProjectConfiguration newProjectContext, RouteEntry ctx2)
			{
				try
				{
					string outputFile = newProjectContext.IdeInfo?.TargetPath ?? throw new Exception("Project output is unknown");
					if (!File.Exists(outputFile))
						throw new System.IO.FileNotFoundException(outputFile + " doesn't exist. Please build the project first.");

					// These fields are assigned before the image is opened. If ELF loading throws,
					// they still hold the new project context.
					_MCU = (newProjectContext.BuildSubsystem as EmbeddedFrameworkTool)?.ConfiguredMCU;
					_Settings = newProjectContext.ProjectSettings;
					_DebuggingInfo = newProjectContext.IdeInfo;
					_Project = ctx2.Source;

					using (ElfBase image = new ElfBase(outputFile))
					{
						Drivers = AppHost.ActionRunner.DriverLoader.LoadDrivers(image, out _DefaultDriver);

						HashSet<int> relocatableSymbols = new HashSet<int>();
						try
						{
							// Records the symbol indices referenced by relocation entries in
							// sections of these two types. If parsing throws, the catch below
							// keeps whatever was collected, possibly nothing, so HasRelocations is
							// false for the remaining symbols.
							foreach (ElfBase.SectionInfo section in image.Sections.Where(s => s.Type == 9u || s.Type == 4u))
							{
								foreach (AddressReference entry in new ElfBase.RelocationTable(image.Is64Bit, section.Type, image.ReadSectionData(section)).LoadRelocationsWithoutAddend())
									relocatableSymbols.Add(entry.Index);
							}
						}
						catch
						{
						}

						// Data symbols only: functions (symbol type 2) and local symbols are left out.
						ElfSymbol[] symbols = DataExtensions.EnsureNotNull(image.LoadSymbols(ResolverOptions.Default, false)).Where(s => s.Type != StepCode.ValueTwo && s.Binding != SymbolBinding.Local).ToArray();
						// Nameless symbols are dropped, and the list is sorted by name so the
						// combo boxes show a stable order.
						DataSymbolWrapper[] allSymbols = symbols
							.Where(s => !DataExtensions.IsNullOrEmpty(s.Name))
							.Select(s => new DataSymbolWrapper(image, s, relocatableSymbols))
							.OrderBy(s => s.Name)
							.ToArray();

						// The name set covers every named symbol, not just the filtered lists.
						// ComputeDefaultSettings matches known settings entries against it.
						_FoundSymbolNames = DataExtensions.ToHashSet(allSymbols.Select(s => s.Name), null);
						DataSymbols = DataExtensions.ArrayWhere(allSymbols, s => s.CanBeEndOfStackOrData);
						BufferDataSymbols = DataExtensions.ArrayWhere(allSymbols, s => s.CanBeBuffer);
						PossibleVectorTables = DataExtensions.ArrayWhere(allSymbols, s => s.CanBeVectorTable);

						// Only allocated sections are kept, sorted by address. Each SectionWrapper
						// can then measure the gap to the next section in memory.
						ElfBase.SectionInfo[] loadedSections = image.Sections.Where(s => s.IsAllocated).OrderBy(s => s.Address).ToArray();
						SectionWrapper[] sectionWrappers = new SectionWrapper[loadedSections.Length];
						for (int i = 0; i < loadedSections.Length; i++)
							sectionWrappers[i] = new SectionWrapper(loadedSections, i);
						Sections = sectionWrappers;
					}

					LowLevelError = null;
					// A new SVCMechanism is created on every reload, so its values come only from
					// the re-import below or from OnShown defaults.
					TracepointMechanisms = new TracepointMechainsmWrapper[] { new SVCMechanism() };

					// The last settings are re-imported, so the selections point at wrappers from
					// the freshly built lists.
					if (_LastImportedSettings != null)
						ImportSettings(_LastImportedSettings, null);
				}
				catch (Exception ex)
				{
					LowLevelError = new BasicStatusMessage(ex);
				}

				return true;
			}

			/// <summary>
			/// Matches are case-insensitive substring tests on the item name. A null or empty
			/// filter matches every symbol and section. Other item types leave Match unchanged.
			/// </summary>
			public void FilterItem(FilterItemEventArgs e)
			{
				if (e.Item is DataSymbolWrapper symbol)
				{
					e.Match = symbol.ToString().IndexOf(e.Filter ?? "", StringComparison.InvariantCultureIgnoreCase) >= 0;
					return;
				}

				if (e.Item is SectionWrapper section)
					e.Match = section.ToString().IndexOf(e.Filter ?? "", StringComparison.InvariantCultureIgnoreCase) >= 0;
			}

			/// <summary>
			/// Only SVCMechanism has a template, the selector's Syscalls. Any other item returns
			/// null.
			/// </summary>
			public static DataTemplate SelectMechanismTemplate(object item, TracepointMechanismTemplateSelector selector)
			{
				if (item is SVCMechanism)
					return selector.Syscalls;
				return null;
			}

			/// <summary>
			/// Requests a project transform that sets the EmitRelocations property and re-applies
			/// the configuration. The user is told to rebuild, because relocation data is read only
			/// when TryUpdateProjectContext loads the ELF image.
			/// </summary>
			public void EnableRelocationRecords()
			{
				OneWayTransformRequested(this, new OneWayTransform((TransformContext icfg, ProjectContext newContext, ProjectTransformContext fctx) =>
				{
					newContext.SetProperty(ProjectPropertyKeys.EmitRelocations, null);
					newContext.ApplyConfiguration(icfg.Configuration, null);
				}));

				Dialogs2.ShowInformation("Project properties updated. Please build your project and reopen this window.", new object[0]);
			}

			/// <summary>
			/// Opens a debug launch context for the project and asks its embedded tool to compute
			/// the tracing layout. It passes _TracingSettings, which reflects the last import or
			/// export rather than unexported edits on the page.
			/// </summary>
			internal void ComputeLayout()
			{
				IDELevelProjectInfoForDebugging debuggingInfo = _DebuggingInfo;
				using (DebugLaunchContext session = new DebugLaunchContext(_Settings, AppHost.ActionRunner.Connections, new GDBSessionLaunchOptions(debuggingInfo), null, LaunchMode.Default, PathSegments.ContextKind.Default))
				{
					MbedSettingsBase tool = session.q as MbedSettingsBase ?? throw new Exception("Expected an embedded debug tool");
					tool.ComputeTracingLayout(_TracingSettings);
				}
			}

			public void OnGatedTextValueChanged()
			{
				SettingsChanged?.Invoke(this, EventArgs.Empty);
			}

			/// <summary>
			/// Wraps a section for display. The name-only constructor is used for stored names that
			/// are missing from the current image, and it leaves AddressInfo and NextSectionWarning
			/// null.
			/// </summary>
			public class SectionWrapper
			{
				private const int MinSpace = 4096;

				public string Name { get; }
				public string AddressInfo { get; }
				public string NextSectionWarning { get; }

				public SectionWrapper(string sectionName)
				{
					Name = sectionName;
				}

				/// <summary>
				/// Expects the array sorted by address, as TryUpdateProjectContext builds it, and
				/// warns when the next section starts less than MinSpace bytes after this one ends.
				/// </summary>
				public SectionWrapper(ElfBase.SectionInfo[] sections, int i)
				{
					ElfBase.SectionInfo section = sections[i];
					Name = section.Name;
					AddressInfo = string.Format(" (0x{0:x8})", section.Address);

					if (i < sections.Length - 1)
					{
						// For example, a section at 0x20000000 of size 0x1000, followed by one at
						// 0x20001800, gives a gap of 2048. That is below 4096, so a warning is
						// set. Overlapping sections give a negative gap and no warning, and the
						// last section is never checked.
						int gap = (int)(sections[i + 1].Address - (section.Address + section.Size));
						if (gap >= 0 && gap < MinSpace)
							NextSectionWarning = string.Format("{0} is within {1} bytes after {2}. Please select the last section in the same memory space instead.", sections[i + 1].Name, gap, section.Name);
					}
				}

				public override string ToString()
				{
					return Name;
				}
			}

			/// <summary>
			/// Wraps a symbol and classifies which combo boxes it can appear in. The name-only
			/// constructor is used for stored names missing from the image, and it leaves every
			/// flag false.
			/// </summary>
			public class DataSymbolWrapper
			{
				public DataSymbolWrapper(ElfBase image, ElfSymbol symbol, HashSet<int> relocatableSymbols)
				{
					Name = symbol.Name;
					Info = " (" + KeyValueSplitter.FormatSize((long)symbol.Size, true) + ")";
					AddressInfo = string.Format(" (0x{0:x8})", symbol.Address);
					HasRelocations = relocatableSymbols.Contains(symbol.Index);

					// An out-of-range section index yields no section. The null-section cases
					// below then count as eligible.
					ElfBase.SectionInfo section = symbol.SectionIndex < image.Sections.Count ? image.Sections[symbol.SectionIndex] : null;

					// Buffer candidates are symbols of type ValueOne larger than 128 bytes, in an
					// allocated section or with no section.
					if (symbol.Type == StepCode.ValueOne && symbol.Size > 128ul)
					{
						if (section == null || section.IsAllocated)
							CanBeBuffer = true;
					}

					// Zero-size symbols, which mark positions rather than objects, can serve as
					// end-of-stack or end-of-data markers when the section has flag bit 1 set or
					// is absent.
					if (symbol.Size == 0ul)
					{
						if (section == null || (section.Flags & 1ul) != 0ul)
							CanBeEndOfStackOrData = true;
					}

					// Vector table candidates are symbols of type ValueOne larger than 32 bytes or
					// of zero size, and every symbol of type ValueZero.
					if (symbol.Type == StepCode.ValueOne && (symbol.Size > 32ul || symbol.Size == 0ul) || symbol.Type == StepCode.ValueZero)
						CanBeVectorTable = true;

					if (section?.HasContents == true)
						IsInitializedSection = true;
				}

				public DataSymbolWrapper(string name)
				{
					Name = name;
				}

				public bool HasRelocations { get; }
				public string Name { get; }
				public string Info { get; }
				public string AddressInfo { get; }
				public bool CanBeEndOfStackOrData { get; }
				public bool CanBeBuffer { get; }
				public bool CanBeVectorTable { get; }
				public bool IsInitializedSection { get; }

				public override string ToString()
				{
					return Name;
				}
			}

			/// <summary>
			/// A tracepoint mechanism choice. TryImportSettings returns true only if it accepts the
			/// stored settings type. ExportSettings produces the settings to store, and OnShown
			/// runs each time the mechanism becomes selected.
			/// </summary>
			public abstract class TracepointMechainsmWrapper : NotifyPropertyChangedImpl
			{
				public abstract bool TryImportSettings(ControllerImpl controllerImpl, EmbeddedSoftwareTracingSettings.TracepointMechanismSettings settings);
				public abstract EmbeddedSoftwareTracingSettings.TracepointMechanismSettings ExportSettings();
				public abstract void OnShown(ControllerImpl controller);
			}

			private class SVCMechanism : TracepointMechainsmWrapper
			{
				private int _FirstSyscall;
				private int _LastSyscall;
				private DataSymbolWrapper _VectorTableSymbol;
				/// <summary>
				/// Set once settings are imported, so OnShown does not overwrite imported values
				/// with defaults.
				/// </summary>
				private bool _SettingsImported;

				public int FirstSyscall
				{
					get
					{
						return _FirstSyscall;
					}
					set
					{
						_FirstSyscall = value;
						OnPropertyChanged("FirstSyscall");
					}
				}

				public int LastSyscall
				{
					get
					{
						return _LastSyscall;
					}
					set
					{
						_LastSyscall = value;
						OnPropertyChanged("LastSyscall");
					}
				}

				public DataSymbolWrapper VectorTableSymbol
				{
					get
					{
						return _VectorTableSymbol;
					}
					set
					{
						_VectorTableSymbol = value;
						OnPropertyChanged("VectorTableSymbol");
					}
				}

				public override string ToString()
				{
					return "Generate SVC instructions";
				}

				public override bool TryImportSettings(ControllerImpl controllerImpl, EmbeddedSoftwareTracingSettings.TracepointMechanismSettings settings)
				{
					if (settings is EmbeddedSoftwareTracingSettings.TracepointMechanismSettings.SystemCalls syscalls)
					{
						FirstSyscall = syscalls.FirstSyscall;
						LastSyscall = syscalls.LastSyscall;
						// The stored vector table name is looked up in the controller's list. A
						// missing name is appended as a name-only wrapper, the same way
						// ImportSettings handles sections.
						VectorTableSymbol = controllerImpl.PossibleVectorTables?.FirstOrDefault(s => s.Name == syscalls.InterruptVectorTableSymbol);
						if (VectorTableSymbol == null && syscalls.InterruptVectorTableSymbol != null)
						{
							DataSymbolWrapper symbol = new DataSymbolWrapper(syscalls.InterruptVectorTableSymbol);
							controllerImpl.PossibleVectorTables = DataExtensions.AppendSlow(DataExtensions.EnsureNotNull(controllerImpl.PossibleVectorTables), symbol).ToArray();
							VectorTableSymbol = symbol;
						}
						_SettingsImported = true;
						return true;
					}
					return false;
				}

				public override void OnShown(ControllerImpl controller)
				{
					if (!_SettingsImported)
					{
						// Defaults for a mechanism that was never imported: syscalls 128 through
						// 192, and the first vector table candidate whose name contains "vector",
						// ignoring case.
						FirstSyscall = 128;
						LastSyscall = 192;
						VectorTableSymbol = controller.PossibleVectorTables?.FirstOrDefault(s => s.Name?.ToLower().Contains("vector") == true);
					}
				}

				public override EmbeddedSoftwareTracingSettings.TracepointMechanismSettings ExportSettings()
				{
					return new EmbeddedSoftwareTracingSettings.TracepointMechanismSettings.SystemCalls
					{
						FirstSyscall = FirstSyscall,
						LastSyscall = LastSyscall,
						InterruptVectorTableSymbol = VectorTableSymbol?.Name
					};
				}
			}

			/// <summary>
			/// The DisplayText strings are the labels shown for each mode. UpdateTracingSettings
			/// branches on these values.
			/// </summary>
			public enum TraceProgramModeEnum
			{
				[DisplayText("In FLASH memory")]
				FLASH,
				[DisplayText("Inside the work area in RAM")]
				WorkArea,
			}

			public enum WorkAreaModeEnum
			{
				[DisplayText("At end of RAM (stack will be moved)")]
				AfterStack,
				[DisplayText("In an existing buffer variable")]
				ExistingSymbol,
				[DisplayText("After the end of global variables")]
				AfterData,
			}
		}

		/// <summary>
		/// Registers the page with the project properties. CreatePropertyPage loads the project
		/// context at once, so the lists and any LowLevelError are in place before the page is
		/// shown.
		/// </summary>
		internal class Stub : SettingsCaster.PropertyPageFactoryBase, IPropertyPageDescriptor
		{
			public int SortOrder
			{
				get
				{
					return 4194304;
				}
			}

			public ProjectPropertyPageIcon Icon
			{
				get
				{
					return ProjectPropertyPageIcon.Record;
				}
			}

			public string Title
			{
				get
				{
					return "Software Tracing";
				}
			}

			public IComponentHost2 CreatePropertyPage(ProjectConfiguration newProjectContext, RouteEntry ctx2)
			{
				EmbeddedTracingPropertyPage page = new EmbeddedTracingPropertyPage();
				page.Controller.TryUpdateProjectContext(newProjectContext, ctx2);
				return page.Controller;
			}
		}
	}
}
