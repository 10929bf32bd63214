/*
 * Extends the MCU selection page's controller with helpers that run an external SDK importer and
 * then refresh the MCU list. It also defines a view model for choosing a smart configurator (a BSP
 * translator) and its settings. The model builds its translator list once, at construction. Each
 * change of selected translator or toolchain re-queries that translator's configurator and
 * republishes its property list, values, status and missing-tool error through property-change
 * notifications. CommitPage then analyzes an existing project directory or generates a new one,
 * loads the MCU from the resulting project file into ComputedMCU, and Complete packages the final
 * choices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VisualGDB.Backend.NewToolchainEngine;
using MeldeTia.Tools;
using VisualGDB.Backend.Packages;
using VisualGDB.Wizard.Portable.Embedded;
using BSPEngine;
using VisualGDB.GUI.Portable.Embedded.Dialogs;
using static VisualGDB.GUI.Portable.Embedded.Dialogs.BSPTranslatorModel;
using Dravidor.GUI.Portable;
using VisualGDB.GUI.Portable.Embedded;
using PropertyList = BSPEngine.PropertyList;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Services;
using DownloadablePackageCatalog = VisualGDB.Backend.Packages.DownloadablePackageCatalog;

namespace VisualGDB.WPF.Wizards.Embedded
{
	internal partial class EmbeddedMCUSelectionPage : UserControl
	{
		public partial class ControllerImpl : WizardPageController
		{
			/// <summary>
			/// Returns quietly when wrapper is null or Run(null) returns false. Only after a
			/// successful run are AppHost.Reset2 and UpdateMCUList(null) called, in that order. Any
			/// exception is shown through Dialogs2.ShowException instead of being propagated.
			/// </summary>
			internal void ImportSDK(ExternalImporterWrapper wrapper)
			{
                try
                {
					if (wrapper == null)
						return;

					if (!wrapper.Run(null))
						return;

					AppHost.Reset2();
					UpdateMCUList(null);
				}
				catch (Exception ex)
                {
					Dialogs2.ShowException(ex);
				}
			}

			/// <summary>
			/// Never returns normally: it always throws a ConflictingWizardException with
			/// WizardKind.Current, so control leaves through whatever catches it.
			/// </summary>
			internal void RedirectToAnotherWizard()
			{
				throw new ConflictingWizardException(ConflictingWizardException.WizardKind.Current);
			}

			/// <summary>
			/// Takes the first importer whose UniqueID equals the summary's PackageID. If none
			/// matches, it throws with ImporterName in the message; that exception is raised before
			/// ImportSDK's try block, so it is not caught here.
			/// </summary>
			internal void ImportExternalBSP(DownloadablePackageCatalog.BSPSourceSummary obj)
			{
				ExternalImporterWrapper ei = Importers.FirstOrDefault(i => i.Importer.UniqueID == obj.PackageID)
					?? throw new Exception("Could not find an importer plugin for " + obj.ImporterName);
				ImportSDK(ei);
			}
		}


		public class SmartConfiguratorSelectionModel : ObservableBase
		{
			/// <summary>
			/// May be null; CommitPage then skips saving the CMake-framework choice, and the
			/// constructor treats the saved preference as true.
			/// </summary>
			readonly IWritableValueSource<EmbeddedProjectWizardPreferences> _Preferences;
			readonly string _ProjectDir, _ProjectName;
			private ManagedToolchain _CurrentToolchain;
			/// <summary>
			/// When true, CommitPage analyzes the existing project directory instead of generating
			/// one, and CanUseDravidorCMakeFramework is false.
			/// </summary>
			readonly bool _ImportingPreconfiguredProject;
			BSPTranslatorModel[] _BSPTranslators;
            BSPTranslatorModel _SelectedBSPTranslator;
            ToolError _FatalError;
			StatusReport _Status;
            PropertyList _ManagedPropertyList;
            Dictionary<string, string> _ManagedPropertyValues;
			bool _UseDravidorCMakeFramework;

			public SmartConfiguratorSelectionModel(IWritableValueSource<EmbeddedProjectWizardPreferences> preferences, string projectDir, ManagedToolchain initialToolchain, string projectName, bool projectAlreadySupportsTargetDevice)
			{
				_Preferences = preferences;
				_ProjectDir = projectDir;
				_ProjectName = projectName;

				_CurrentToolchain = initialToolchain;
				_ImportingPreconfiguredProject = projectAlreadySupportsTargetDevice;
				BSPTranslators = BSPTranslatorModel.CreateList(AppHost.TranslatorEngine.Providers);
				// Example: with null preferences and no import the flag starts true; when
				// importing, it starts false whatever the saved preference says.
				UseDravidorCMakeFramework = CanUseDravidorCMakeFramework && (_Preferences?.Current?.UseDravidorCMakeFramework ?? true);
            }

			/// <summary>
			/// Configurator results depend on the toolchain, so they are re-queried whenever it
			/// changes.
			/// </summary>
			public void UpdateSelectedToolchain(ManagedToolchain toolchain)
			{
				_CurrentToolchain = toolchain;
				ApplySelectedTranslator();
			}

			public BSPTranslatorModel[] BSPTranslators
			{
				get { return _BSPTranslators; }
				private set { _BSPTranslators = value; OnPropertyChanged("BSPTranslators"); }
			}

			public BSPTranslatorModel SelectedBSPTranslator
			{
				get { return _SelectedBSPTranslator; }
				// Setting the translator re-queries it immediately. Setting null keeps the
				// previous results, because ApplySelectedTranslator returns early.
				set { _SelectedBSPTranslator = value; OnPropertyChanged("SelectedBSPTranslator"); ApplySelectedTranslator(); }
			}

			public ToolError FatalError
			{
				get { return _FatalError; }
				set { _FatalError = value; OnPropertyChanged("FatalError"); }
			}

			public StatusReport Status
			{
				get { return _Status; }
				private set { _Status = value; OnPropertyChanged("Status"); }
			}

			public PropertyList ManagedPropertyList
			{
				get { return _ManagedPropertyList; }
				set { _ManagedPropertyList = value; OnPropertyChanged("ManagedPropertyList"); }
			}


			public Dictionary<string, string> ManagedPropertyValues
			{
				get { return _ManagedPropertyValues; }
				set { _ManagedPropertyValues = value; OnPropertyChanged("ManagedPropertyValues"); }
			}


			internal void OnPropertiesChanged()
			{
			}

			public void ApplySelectedTranslator()
			{
				if (_SelectedBSPTranslator == null)
					return;

				try
				{
					// A missing toolchain throws into the catch below and ends up as a Status
					// report instead of escaping.
					ManagedToolchain toolchain = _CurrentToolchain ?? throw new Exception("Please select a toolchain first");
					BspTranslator t = new BspTranslator(_SelectedBSPTranslator.Translator, new FilePathInfo(null, null), null);

					var run = t.QueryConfigurator(toolchain, null, null);
					ManagedPropertyList = run.Properties;
					ManagedPropertyValues = run.Values;
					Status = run.Status;
					FatalError = run.MissingTool;
				}
				catch (Exception ex)
				{
					// FatalError is cleared so a repairable tool error from an earlier query is
					// not shown alongside this failure.
					Status = new StatusReport(ex);
					FatalError = null;
				}
			}


			

			/// <summary>
			/// Returns a user-facing message, or null when the page can proceed.
			/// </summary>
			public string CheckInputs()
			{
				if (SelectedBSPTranslator == null)
					return "Please select a smart configurator";
				return null;
			}

			public void CommitPage(bool alreadyGenerated)
			{
				BSPTranslatorModel m = SelectedBSPTranslator ?? throw new Exception("No smart configurator selected");
				Dictionary<string, string> cfg = GetConfigurationValues(false);

				// A project is produced when nothing was generated yet, the directory is missing,
				// or an existing project is being imported. Otherwise only the existing
				// ComputedMCU is rebuilt with the new values.
				if (!alreadyGenerated || !Directory.Exists(_ProjectDir) || _ImportingPreconfiguredProject)
				{
					ProjectMatchResult result;
					if (_ImportingPreconfiguredProject)
					{
						result = m.Translator.AnalyzeImportableDirectory(_ProjectDir);
						result.ThrowIfNotFound();
					}
					else
					{
						// The values are stored as the translator's defaults before the directory
						// is created and the project is generated.
						m.Translator.Defaults.Remember(cfg);
						Directory.CreateDirectory(_ProjectDir);
						result = m.Translator.GenerateProject(AppHost.GUIService, new NamedOptionSet(_ProjectDir, _ProjectName, null, cfg));
					}

					BSPEngine.MCU mcu = m.Translator.LoadMCU(new FilePathInfo(result.ProjectFile, null));
					// Wraps the loaded MCU in a minimal LoadedBSP that holds only the current
					// toolchain's BSP toolchain and an empty BoardSupportPackage.
					BSPEngine.LoadedBSP.LoadedMCU lm = new LoadedBSP.LoadedMCU()
					{
						ExpandedMCU = mcu,
						BSP = new BSPEngine.LoadedBSP()
						{
							Toolchain = _CurrentToolchain.BSPToolchain,
							BSP = new  BSPEngine.BoardSupportPackage()
						}
					};
					ComputedMCU = new LoadedBSP.ConfiguredMCU(lm, cfg);
				}
				else
				{
					// If no MCU was computed earlier, ComputedMCU stays null on this path.
					if (ComputedMCU != null)
						ComputedMCU = new LoadedBSP.ConfiguredMCU(ComputedMCU.MCU, cfg);
				}

				if (_Preferences != null)
				{
					if (CanUseDravidorCMakeFramework)
						_Preferences.Fetch().UseDravidorCMakeFramework = UseDravidorCMakeFramework;
				}
			}

			/// <summary>
			/// Copies ManagedPropertyValues so the published dictionary is never changed. With
			/// includeDefaultValues true, missing keys are filled from the defaults: for values
			/// {A=1} and defaults {A=5,C=3}, the result is {A=1,C=3}. With false, the defaults are
			/// passed to Subtract.
			/// </summary>
			private Dictionary<string, string> GetConfigurationValues(bool includeDefaultValues)
			{
				Dictionary<string, string> v = new Dictionary<string, string>(ManagedPropertyValues ?? new Dictionary<string, string>());
				if (includeDefaultValues)
				{
					foreach (var prop in ManagedPropertyList?.GetDefaultPropertyValues() ?? new Dictionary<string, string>())
					{
						if (!v.ContainsKey(prop.Key))
							v[prop.Key] = prop.Value;
					}
				}
				else
				{
					v = v.Subtract(ManagedPropertyList?.GetDefaultPropertyValues() ?? new Dictionary<string, string>());
				}

				return v;
			}

			/// <summary>
			/// Translator is null when no configurator is selected.
			/// </summary>
			internal SmartConfiguratorRunResult Complete()
			{
				return new SmartConfiguratorRunResult()
				{
					Translator = SelectedBSPTranslator?.Translator,
					UsingEmbeddedFrameworkWithSmartConfigurator = UseDravidorCMakeFramework,
					FinalDirectory = _ProjectDir
				};
			}


			public LoadedBSP.ConfiguredMCU ComputedMCU
			{
				get;
				private set;
			}

			public bool UseDravidorCMakeFramework
			{
				get { return _UseDravidorCMakeFramework; }
				set { _UseDravidorCMakeFramework = value; OnPropertyChanged("UseDravidorCMakeFramework"); }
			}

			public bool CanUseDravidorCMakeFramework => !_ImportingPreconfiguredProject;

			/// <summary>
			/// Repairs the missing tool, if there is one, and then re-queries the configurator so
			/// Status and FatalError reflect the result.
			/// </summary>
			internal void RepairTools()
			{
				FatalError?.Repair(AppHost.GUIService);
				ApplySelectedTranslator();
			}

			internal void ReloadTools()
			{
				ApplySelectedTranslator();
			}

			/// <summary>
			/// The help page is chosen by the current FatalError's HelpTopic.
			/// </summary>
			internal void ShowHelp()
			{
				PortableGUIService.OpenURLOrDirectory($"https://docs.example/documentation/configurators/" + FatalError.HelpTopic);
			}
		}
	}
}
