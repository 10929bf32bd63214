/*
 * Validates and finalizes the MCU and toolchain choice when the embedded project wizard leaves
 * this page. On moving forward, CommitPage checks that a toolchain and MCU are selected and may
 * switch the build subsystem. It then prepares BSP files or synchronizes the toolchain, runs a
 * toolchain test unless a cached result or a skip condition applies, and commits any smart
 * configurator. Errors are thrown as exceptions, and declined prompts as
 * OperationCanceledException, so base.CommitPage is not reached. Other commit modes only save the
 * toolchain controller's settings.
 */
using System;
using System.Linq;
using System.Windows;
using VisualGDB.Wizard.Portable.Embedded;
using BSPEngine;
using System.Windows.Controls;
using Dravidor.GUI.Portable.Dialogs;
using VisualGDB.GUI.Portable.Embedded;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.WPF.Embedded;

namespace VisualGDB.WPF.Wizards.Embedded
{
	/// <summary>
	/// Interaction logic for EmbeddedMCUSelectionPage.xaml
	/// </summary>
	partial class EmbeddedMCUSelectionPage : System.Windows.Controls.UserControl
	{
		public partial class ControllerImpl : Dravidor.GUI.Portable.Dialogs.WizardPageController
		{
			public override void CommitPage(Dravidor.GUI.Portable.Dialogs.PageCommitMode commitMode)
			{
				if (commitMode == Dravidor.GUI.Portable.Dialogs.PageCommitMode.NextPageSelected)
				{
					// The toolchain check comes first because later steps read the toolchain's
					// location, GCC path and ID.
					if (_SelectedToolchain == null)
						throw new Exception("Please select a toolchain.");

					var mcu = SelectedMCU;
					if (mcu == null)
						throw new Exception("Please select an MCU to continue.");

					if (_SelectedToolchain?.BSPToolchain?.Toolchain?.ToolchainID == "com.visualgdb.xtensa-esp32-elf" && EspressifToolchainInfo.FromToolchain(_SelectedToolchain).SupportsCMake)
						throw new Exception("This toolchain only supports CMake-based projects. Please use the ESP-IDF Project Wizard instead.");

					// The subsystem is forced to MSBuild here, before the subsystem checks below,
					// so the MSBuild toolchain synchronization step runs for IXVIRO8 projects.
					if (IsIXVIRO8 && _Subsystem != NewEmbeddedProjectSubsystem.MSBuild)
					{
						Dialogs2.ShowWarning("IXVIRO8 projects are only supported by the MSBuild subsystem. The project will be switched to use MSBuild.");
						_Subsystem = NewEmbeddedProjectSubsystem.MSBuild;
					}

					if (IsIXVIRO8)
						IXVIRO8Support.AugmentToolchainForIXVIRO8(_SelectedToolchain?.Location, NativePath.GetFileName(_SelectedToolchain?.ComputedToolchain?.GCC), mcu.BSP.Directory);

					if (mcu.BSP == null)
						throw new Exception("The MCU was not loaded properly. Please re-select it.");

					// BSP files are updated only for CMake projects, and never for the in-place
					// BSP package.
					if (_Subsystem == NewEmbeddedProjectSubsystem.CMake && mcu.BSP.BSP.PackageID != "com.visualgdb.bsp.in-place")
						BspFileProcessor.UpdateBspFiles(mcu.BSP.BSP, mcu.BSP.Directory, false);

					if (_Subsystem == NewEmbeddedProjectSubsystem.MSBuild)
						ProjectSynchronizer.SynchronizeToolchain(_SelectedToolchain, null, new BuildLogSink(), false);

					RemoveIncompatibleToolFlags();
					// The test runs at most once per cached result, and is skipped for standalone
					// templates, when suppressed, or when the project already supports the target
					// device.
					if (_ToolchainTestResult == null && !_IsStandaloneTemplate && !SuppressToolchainTesting && !_ProjectAlreadySupportsTargetDevice)
					{
						string[] sources = null;
						// Extra test sources are taken only when the expanded MCU requires them,
						// and never for the in-place BSP.
						if (mcu.ExpandedMCU != null && mcu.BSP.BSP.PackageID != "com.visualgdb.bsp.in-place" && mcu.ExpandedMCU.AdditionalSourcesRequiredForTesting)
							sources = mcu.ExpandedMCU.AdditionalSourceFiles;

						var vars = mcu.BuildSystemDictionary(AppHost.FrameworkCatalog.Directories);

						if (sources != null)
							for (int i = 0; i < sources.Length; i++)
								sources[i] = VariableHelper.ExpandVariables(sources[i], vars, null);

						// The page's own tool flags are merged with the MCU's flags, which are
						// expanded with the same variable dictionary as the sources.
						var toolFlags = _ToolFlags.Merge(mcu.ExpandToolFlags(vars, null));

						if (_ImportedProject != null && _Subsystem == NewEmbeddedProjectSubsystem.Make)
						{
							var configuration = _ImportedProject.Configurations.FirstOrDefault();
							// Only the first imported configuration is used; if it has no
							// settings, null is merged in.
							toolFlags = toolFlags.Merge(configuration?.Settings == null ? null : ImportedProjectConverter.GetToolFlags(configuration.Settings, vars, _ProjectDir, true));
						}

						var tc = _SelectedToolchain.Evaluate(null, default(EvaluationContext2));
						_ToolchainTestResult = BspContext.RunToolchainTest(new ConfigureOptions(null, null, new BuildLogSink(), tc, toolFlags, null, null, null, null, false), sources, mcu);
					}

					// A null test result counts as false, so no prompt appears when the test was
					// skipped.
					if (_ToolchainTestResult?.RetryFixedFlags ?? false)
					{
						if (!Dialogs2.AskYesNo($"The selected toolchain does not support the {_LanguageStandard?.Name} language standard. Do you want to create the project anyway?"))
							throw new OperationCanceledException();
					}

					if (SelectedMCUSource == MCUViewMode.SmartConfigurators)
					{
						if (_Subsystem != NewEmbeddedProjectSubsystem.CMake)
						{
							if (Dialogs2.AskYesNo(
								"Smart configurators are only supported with Advanced CMake. Would you like to switch to it?"))
								_Subsystem = NewEmbeddedProjectSubsystem.CMake;
							else
								throw new OperationCanceledException();
						}

						var translator = SmartConfigurators?.SelectedBSPTranslator?.Translator;
						// Generated files are kept only when both the translator ID and the
						// project directory match the previous commit. For example, returning to
						// this page and pressing Next again with the same translator and directory
						// keeps them, while changing the directory regenerates them.
						bool keepFiles = translator != null && _LastUsedSmartConfiguratorID == translator.ID && _LastUsedSmartConfiguratorDirectory == _ProjectDir;

						SmartConfigurators.CommitPage(keepFiles);

						// These values are stored after the commit so the next commit can compare
						// against them.
						_LastUsedSmartConfiguratorID = translator?.ID;
						_LastUsedSmartConfiguratorDirectory = _ProjectDir;
					}

					if (FavoriteDeviceManager != null)
						FavoriteDeviceManager.ViewMode = SelectedMCUSource;

					if (AppHost.ActionRunner.HasPendingActions)
						Dialogs2.ShowPendingActions();
				}
				else if (ToolchainController != null)
					ToolchainController.SaveToRegistry();
				// Both branches reach the base commit.
				base.CommitPage(commitMode);
			}
		}
	}
}
