/*
 * Checks at project load whether a Pico SDK project's SDK and build tools are present and queues
 * repair prompts when they are not. Resolve reads the PicoSDK extension of the CMake build
 * settings. It binds MissingPicoSdkPrompt when a versioned, non-manual SDK cannot be found, and
 * MissingBuildToolsPrompt when an embedded SDK's items are not installed or an older SDK has no
 * package URL. Each prompt's ApplyResolution installs what is missing, then asks for a project
 * reload.
 */
using System;
using System.Linq;
using VisualGDB.Backend.Packages;
using VisualGDB.Backend.ProjectLoadChecks;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Integration.RaspberryPi.Subsystems;
using VisualGDB.Integration.RaspberryPi.Tools;
using DownloadablePackageCatalog = VisualGDB.Backend.Packages.DownloadablePackageCatalog;
using PackageCatalog = VisualGDB.Backend.Packages.DownloadablePackageCatalog.PackageCatalog;

internal partial class PicoSdkProjectCheck : IResolver2
{
	public CheckOutcome Resolve(IDataSourceContext context)
	{
		// The whole check can be turned off in common settings; nothing is bound then.
		if (!AppHost.ActionRunner.Settings.Common.ProjectLoadChecks.CheckPicoSDKCheckouts)
			return CheckOutcome.Skipped;

		var baseData = context.Project.Configuration.Build as CMakeBuildSubsystemSettings;
		PicoSDKSettingsExtension data = baseData?.ProjectModeSettings.EffectiveExtension as PicoSDKSettingsExtension;

		// SDKs with Manual source or no version are not looked up, so no install prompt is offered
		// for them.
		if(data != null && data.SDK.Version != null &&	data.SDK.Source != PicoSDKSource.Manual)
		{
			var actualSdk = PicoSdkManager.FindSdkItem(data.SDK);
			if (actualSdk == null || actualSdk.Directory == null) {
				context.Bind(new MissingPicoSdkPrompt.SdkReferenceHolder { Reference = data.SDK }, MessageKind.RepairAction, new MissingPicoSdkPrompt(data.SDK), MessageOptions.Default);
			}
			else
			{
				var ext = actualSdk?.EmbeddedSDK;
				if(ext != null)
				{
					try
					{
						var missingDependencies = PackageHelpers.FilterNotInstalled(ext.GetItems(false));
						if(missingDependencies != null && missingDependencies.Length > 0)
							context.Bind(default(MissingBuildToolsPrompt.ToolsKey), MessageKind.RepairAction, new MissingBuildToolsPrompt(missingDependencies), MessageOptions.Default);
					}
					catch (Exception ex)
					{
						// A failure while listing packages is logged and does not stop the version
						// check below.
						Diagnostics2.Log.Error(ex, "failed to check PicoSDK versions");
					}
				}
			}
		}

		// Applies when there are no SDK settings or the SDK is not embedded: no data counts as
		// "0", and "2.0.0" compares below "2.1.0", so both raise the tools prompt unless
		// GetPackageUrl(false) returns a URL.
		if(data == null || data.SDK.Source != PicoSDKSource.Embedded) {
			string version = data?.SDK.Version ?? "0";
			bool upToDate = VersionComparer.Compare(version, "2.1.0", false) >= 0;

			if (!upToDate && PicoSdkManager.GetPackageUrl(false) == null)
				context.Bind(default(MissingBuildToolsPrompt.ToolsKey), MessageKind.RepairAction, new MissingBuildToolsPrompt(null), MessageOptions.Default);
		}

		return CheckOutcome.Done;
	}

	private class MissingPicoSdkPrompt : RepairPromptBase
	{
		readonly PicoSDKReference reference;
		readonly ProjectRepairPrompt prompt;

		public MissingPicoSdkPrompt(PicoSDKReference reference)
		{
			this.reference = reference;

			prompt = new ProjectRepairPrompt.Alternative(ProjectRepairPromptIcon.Package, "The this computer is missing Raspberry Pi Pico SDK " + this.reference.Version + ".",
				"Install", "Ignore");
		}

		public string Title => "Missing Pico SDK " + this.reference.Version;
		public ProjectRepairPrompt Prompt => prompt;

		public void ApplyResolution(RepairContext status, object option)
		{
			// Picking No in a yes/no choice leaves without setting a result; any other option goes
			// ahead.
			if (option is YesNoOption choice && !choice.Value)
				return;

			switch(this.reference.Source)
			{
				case PicoSDKSource.Package:
					var catalog = new DownloadablePackageCatalog.PackageCatalog();
					// Looks for a catalog entry with the Pico build engine ID and exactly this
					// version, and throws if there is none.
					PicoSdkManager.InstallSdkFromPackage(catalog.FindMatching<DownloadablePackageCatalog.BSPSummary>(IsRequiredSDK, true) ?? throw new Exception("Failed to locate Pico SDK " + reference.Version));
					break;
				case PicoSDKSource.Git:
					PicoSdkManager.CloneSdkFromGit(this.reference.Version);
					break;
				
				case PicoSDKSource.Embedded:
					AppHost.FrameworkCatalog.PicoSdkTools.DownloadSdk(null, this.reference.Version);
					break;
			}
			// Reload is requested after every source, including one the switch does not handle.
			status.SetResult(PromptResult.Completed | PromptResult.ReloadProject);
		}

		bool IsRequiredSDK(DownloadablePackageCatalog.BSPSummary funnelInfo)
		{
			return funnelInfo.BuildEngineID == "com.visualgdb.project.external.raspberry_pi.pico" && funnelInfo.PackageVersion == reference.Version;
		}

		public struct SdkReferenceHolder
		{
			public PicoSDKReference Reference;
		}
	}

	private partial class MissingBuildToolsPrompt : RepairPromptBase
	{
		public string Title => "Missing Pico Build Tools";

		readonly BuildToolItem[] requiredComponents;
		readonly ProjectRepairPrompt prompt;

		/// <summary>
		/// With a null list, ApplyResolution takes the package route instead of installing listed
		/// items.
		/// </summary>
		public MissingBuildToolsPrompt(BuildToolItem[] fallbackBuildTools = null)
		{
			prompt = new ProjectRepairPrompt.Alternative(ProjectRepairPromptIcon.Package, "The this computer is missing Raspberry Pi Pico Build Tools.", "Install", "Ignore");
			requiredComponents = fallbackBuildTools;
		}

		public ProjectRepairPrompt Prompt => prompt;

		/// <summary>
		/// The key of the missing-tools report: the same for every load, so that it stands once.
		/// </summary>
		public struct ToolsKey
		{
		}

		public void ApplyResolution(RepairContext status, object option)
		{
			if (option is YesNoOption choice && !choice.Value)
				return;

			// With a list, only those items are installed through the GUI; otherwise GetPackageUrl
			// is called with true, unlike the false used in Resolve.
			if (requiredComponents != null)
				VendorSDKManager.GUI.CommonOperations.InstallMissingDependenciesWithGUI(AppHost.GUIService, requiredComponents);
			else
				PicoSdkManager.GetPackageUrl(true);

			status.SetResult(PromptResult.Completed | PromptResult.ReloadProject);
		}
	}
}
