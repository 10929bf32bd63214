/*
 * Saves one property page's edits into the project settings and rebuilds the active configuration
 * from them. After export it may migrate build settings to a new toolchain, convert them for a new
 * build subsystem, and test the toolchain, rebuilding the configuration after each change before
 * the pages are refreshed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using BSPEngine;

namespace VisualGDB.Common_GUI.Configuration_editors
{
	internal partial class ProjectPropertiesEditModel : INotifyPropertyChanged, IDisposable
	{
		/// <summary>
		/// An exception thrown from here aborts the save; ToolchainTested is set only when a
		/// toolchain test was attempted.
		/// </summary>
		private SaveResult SaveProjectSettings(PageHolder page, EditScope scope)
		{
			SaveResult result = default(SaveResult);
			VisualGDBProjectSettings2 settings = projectContext2.ProjectSettings;
			ToolchainKey oldToolchainID = currentConfig.ToolchainID;
			ExportResult exported = page.Export(currentConfig, settings);
			ProjectConfiguration newConfig = new ProjectConfiguration(settings, currentConfig, CollectIDELevelInfo(), false, null, ContextFlags.Default, debuggerSetup);

			if (!newConfig.ToolchainID.Equals(oldToolchainID) && newConfig.ToolchainHandler != null)
			{
				try
				{
					// The configuration is rebuilt so it reflects the migrated build settings;
					// migration errors are swallowed, leaving the settings unmigrated.
					newConfig.ToolchainHandler.MigrateBuildSettings(oldToolchainID, newConfig.ToolchainID, settings.Build);
					newConfig = new ProjectConfiguration(settings, newConfig, CollectIDELevelInfo(), false, null, ContextFlags.Default, debuggerSetup);
				}
				catch
				{
				}
			}

			if (exported != null)
			{
				if (newConfig != null && exported.SubsystemConverter != null)
				{
					// This throws before settings.Build is replaced, so a refused subsystem change
					// leaves the build settings unconverted.
					if (!isSubsystemChangeAllowed)
						throw new Exception("This project type does not support changing build subsystem type");

					settings.Build = exported.SubsystemConverter.ConvertBuildSettings(newConfig, Configuration.Target, Configuration?.Configuration?.ConvertToMakefileConfiguration());
					newConfig = new ProjectConfiguration(settings, newConfig, CollectIDELevelInfo(), false, null, ContextFlags.Default, debuggerSetup);
				}

				if (exported.ToolchainChanged && currentConfig.ToolchainHandler.CanTestToolchain)
				{
					result.ToolchainTested = true;
					List<string> messages;
					try
					{
						newConfig.TestToolchain(buildRunner.Output, out messages);
					}
					catch (Exception ex)
					{
						Diagnostics2.Log.Error(ex, "Toolchain test failed");
						if (ex is OperationCanceledException)
						{
							// On cancellation, Ask lets the user choose, IgnoreChanges aborts, and
							// any other setting continues saving.
							switch (AppHost.ActionRunner.Settings.Common.Other.ActionOnToolchainTestCancel)
							{
								case VisualGDBSettings.CommonSettings.ToolchainTestFailureAction.Ask:
									if (!Dialogs2.Confirm("Toolchain testing canceled.\nDo you want to save the settings anyway?"))
										throw;
									break;
								case VisualGDBSettings.CommonSettings.ToolchainTestFailureAction.IgnoreChanges:
									throw;
							}
						}
						else if (!Dialogs2.Confirm("Toolchain testing failed.\nDo you want to save the settings anyway?"))
							throw;
					}

					// This is reached only when the test passed or the user chose to save anyway.
					buildRunner.Complete(null, RunnerState.Idle);
				}
			}

			// The pages are refreshed with the last rebuilt configuration.
			UpdatePages(newConfig, scope);
			return result;
		}
	}
}
