/*
 * Prepares the MCU selection wizard page for one of three starting points: an imported external
 * project, a user project template, or neither. InitializeFromTemplate stores the project context,
 * derives the initial tool flags and language standard, and picks the toolchain filter. It also
 * fixes the build subsystem and preselects an MCU where a template or import supplies one. It then
 * chooses which MCU sources the page offers and which one is selected. Everything happens in a
 * single call, so the page state depends only on the arguments and the favorite store's remembered
 * view mode.
 */
using Dravidor.GUI.WPF;
using VisualGDB.Wizard.Portable.Embedded;
using VisualGDB.GUI.Portable.Embedded;
using System.Linq;
using BSPEngine;
using Dravidor.GUI.Portable;
using VisualGDB.Backend;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.Wizard;
using Dravidor.GUI.Portable.Dialogs;
using VisualGDB.Wizard.Windows;
using VisualGDB.Backend.UserProjectTemplate;

namespace VisualGDB.WPF.Wizards.Embedded
{
	/// <summary>
	/// Interaction logic for EmbeddedMCUSelectionPage.xaml
	/// </summary>
	internal partial class EmbeddedMCUSelectionPage : System.Windows.Controls.UserControl
	{
		public partial class ControllerImpl : WizardPageController
		{
			public void InitializeFromTemplate(
                EmbeddedUserProjectTemplate projectTemplate, 
                NewEmbeddedProjectSubsystem subsystem, 
                CLanguageStandard std, 
                ImportedExternalProject importedPrj,
                string projectDir,
                string projectName,
                DeviceFavoriteStore favoriteDeviceMgr,
                bool projectAlreadySupportsTargetDevice,
                EmbeddedProjectWizard.ImportedProjectSummary importedLocationSummary = null
)
			{
				_ImportedProject = importedPrj;
				_ProjectAlreadySupportsTargetDevice = projectAlreadySupportsTargetDevice;
				_ProjectDir = projectDir;
				_ProjectName = projectName;
				FavoriteDeviceManager = favoriteDeviceMgr;

                if (SmartConfigurators != null)
                    SmartConfigurators = null;

                // Imported projects always start from the default flags; otherwise a template's
                // flags are used only when its build settings are Make-style and carry flags,
                // falling back to the defaults in every other case.
                if (importedPrj != null)
                    _ToolFlags = _DefaultToolFlags.Merge(null);
                else
                    _ToolFlags = ((projectTemplate?.BuildSettings as MakeBuildSettingsTemplate)?.Flags ?? _DefaultToolFlags).Merge(null);

                // The standard edits _ToolFlags in place through the ref argument, so it must run
                // after the base flags are chosen above.
                if (std != null)
                    std.Apply(ref _ToolFlags);

                _LanguageStandard = std;
				_IsStandaloneTemplate = false;
				_Subsystem = subsystem;
				_IsImportingTemplate = projectTemplate != null;

                // The imported MCU configuration reaches listeners only if ApplyMCUConfiguration
                // has a subscriber; with none, it is silently dropped.
                if (importedPrj?.MCUConfiguration != null)
                {
                    if (ApplyMCUConfiguration != null)
                        ApplyMCUConfiguration(importedPrj.MCUConfiguration?.ToDictionary(null));
                }

                // Stays null when there is no imported project, so no device-name mask applies.
                MCURegex = importedPrj?.DeviceNameMask;
                bool noImportedProject = importedPrj == null;
                MCUViewMode mcuViewMode;

                // Imported projects narrow the toolchain filter to their GNU target and supported
                // subtypes. A plain new project accepts any embedded toolchain, while a template
                // pins the toolchain from its profile.
                if (importedPrj != null)
                {
                    ToolchainController = new ToolchainSelectionController(new ToolchainFilter(BSPEngine.ToolchainType.Embedded, importedPrj.GNUTargetID, importedPrj.SupportedToolchainSubtypes), ComputeToolchainRequest());
                    mcuViewMode = favoriteDeviceMgr.ViewMode;
                }
                else if (projectTemplate == null)
                {
                    ToolchainController = new ToolchainSelectionController(new ToolchainFilter(BSPEngine.ToolchainType.Embedded), ComputeToolchainRequest());
                    mcuViewMode = favoriteDeviceMgr.ViewMode;
                }
                else
                {
	                try
	                {
                        BspContext.CheckTemplateRequirements(projectTemplate);
                    }
	                catch
	                {
	                }

                    // The subsystem passed in is overridden by the template's build settings type;
                    // any settings that are neither MSBuild nor CMake map to Make.
                    if (projectTemplate.BuildSettings is MSBuildSettingsTemplate)
	                    _Subsystem = NewEmbeddedProjectSubsystem.MSBuild;
                    else if (projectTemplate.BuildSettings is CMakeBuildSettingsTemplate)
	                    _Subsystem = NewEmbeddedProjectSubsystem.CMake;
                    else
	                    _Subsystem = NewEmbeddedProjectSubsystem.Make;

	                var toolchainKey = new ToolchainKey(projectTemplate.Profile.ToolchainID, projectTemplate.Profile.ToolchainVersion);
                    var toolchainInfo = AppHost.FrameworkCatalog.Toolchains.CreateToolchainByID(null, null, toolchainKey, BSPEngine.ToolchainType.Embedded, ContextFlags.Default);
                    // When the profile's toolchain cannot be created, ToolchainController is not
                    // assigned by this call.
                    if (toolchainInfo != null)
                        ToolchainController = new ToolchainSelectionController(new ToolchainFilter(ToolchainType.Embedded), ToolchainSelectionDefaults.FromKey(toolchainInfo.Key));
                        
                    // Templates with this BSP ID carry their MCU inline, so the page switches to
                    // manual entry and marks the template as standalone.
                    if (projectTemplate.Profile.BspID == "com.visualgdb.bsp.in-place")
	                {
	                    mcuViewMode = MCUViewMode.Manual;
		                ManualMCU = projectTemplate.Profile.InPlaceMCU;
                        _IsStandaloneTemplate = true;
	                }
	                else
	                {
		                mcuViewMode = favoriteDeviceMgr.ViewMode;
		                if (toolchainInfo?.BSPToolchain != null)
		                    AppHost.FrameworkCatalog.FindBsp(toolchainInfo?.BSPToolchain, projectTemplate.Profile.BspID, projectTemplate.Profile.BspVersion);
		                // The preselected MCU is built from the profile's MCU ID plus its stored
		                // properties rather than from a full BSP device entry.
		                MCUFromList = new LoadedBSP.ConfiguredMCU(new LoadedBSP.LoadedMCU { ExpandedMCU = new MCU { ID = projectTemplate.Profile.McuID } }, PropertyDictionary.ReadPropertyDictionary(projectTemplate.Profile.MCUProperties));
					}
                }

                // Imported projects get three sources without SmartConfigurators; new projects get
                // all four.
                var viewModes = !noImportedProject ? new MCUViewMode[] { MCUViewMode.DevicesByName, MCUViewMode.Favorites, MCUViewMode.Manual } : new MCUViewMode[] { MCUViewMode.DevicesByName, VisualGDB.GUI.Portable.Embedded.MCUViewMode.SmartConfigurators, MCUViewMode.Favorites, MCUViewMode.Manual };
                SupportedMCUSources = viewModes;
                // A remembered SmartConfigurators mode is not offered for imports, so it falls
                // back to DevicesByName.
                if (!noImportedProject && mcuViewMode == VisualGDB.GUI.Portable.Embedded.MCUViewMode.SmartConfigurators)
                    mcuViewMode = VisualGDB.GUI.Portable.Embedded.MCUViewMode.DevicesByName;

                var translator = importedLocationSummary?.MatchedProject;
                // A matched project from the imported location overrides the remembered view mode
                // and preselects the translator whose ID equals the matched one.
                if(translator != null)
                {
                    SelectedMCUSource = VisualGDB.GUI.Portable.Embedded.MCUViewMode.SmartConfigurators;
                    SmartConfigurators.SelectedBSPTranslator = SmartConfigurators.BSPTranslators.FirstOrDefault(t => t.Translator.ID == translator.ID);
                }
                else
                    SelectedMCUSource = mcuViewMode;

                // Raised after all fields are set so bindings reading IsAdvancedCMake see the
                // final subsystem and template state.
                OnPropertyChanged("IsAdvancedCMake");
			}

		}
	}
}
