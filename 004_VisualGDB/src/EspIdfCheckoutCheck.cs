/*
 * Checks, while a project loads, whether an ESP-IDF project's SDK checkout directory exists and,
 * for Espressif toolchains, whether its dependencies are installed. Resolve reads the checkout
 * from either the CMake project's ESP-IDF extension settings or the older ESP-IDF build settings.
 * It then binds a critical message with a repair prompt to the load context.
 * MissingSdkCheckoutPrompt offers to retarget to another checkout of the same SDK type or to
 * install the missing version, and writes a chosen checkout back into whichever settings object
 * the project uses. MissingDependenciesPrompt lets the user install missing dependencies for the
 * checkout directory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB;
using VisualGDB.WPF.Embedded;
using VisualGDB.Backend.ProjectLoadChecks;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;
using VendorSDKManager.GUI.ESPIDF;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.NewToolchainEngine;

class EspIdfCheckoutCheck : IResolver2
{
	public CheckOutcome Resolve(IDataSourceContext loadSettings)
	{
		// The check can be turned off in the common settings; it then reports Skipped without
		// inspecting the project.
		if(!AppHost.ActionRunner.Settings.Common.ProjectLoadChecks.CheckESPIDFCheckouts)
			return CheckOutcome.Skipped;

		PathSegments project = loadSettings.Project;
		// CMake projects keep the checkout under the ESP-IDF extension of the project mode
		// settings. A null link anywhere in this chain falls through to the legacy settings lookup
		// below.
		CMakeBuildSubsystemSettings.ESPIDFSettings settings = (project.Configuration.Build as CMakeBuildSubsystemSettings)?.ProjectModeSettings?.ESPIDFExtension;
		IDFCheckoutDatabase.IDFCheckout checkout;
		if(settings == null)
		{
			// Projects with neither settings type are not ESP-IDF projects and finish as Done with
			// no message.
			ESPIDFBuildSubsystemSettings legacySettings = project.Configuration.Build as ESPIDFBuildSubsystemSettings;
			if(legacySettings != null)
				checkout = legacySettings.IDFCheckout;
			else
				return CheckOutcome.Done; //Not an ESP-IDF project
		}
		else
			checkout = settings.IDFCheckout;
		
		// The checkout path is resolved against the toolchain, so without one the check reports
		// Incomplete instead of a result.
		if(project.Toolchain == null)
			return CheckOutcome.Incomplete;

		string dir = CheckoutLocator.GetIDFPath(project, checkout);
		// A null path and a missing directory are treated alike: both bind the missing-checkout
		// prompt.
		if(dir == null || !System.IO.Directory.Exists(dir))
			loadSettings.Bind(new CheckoutReport { Version = checkout.Version }, MessageKind.ConfigurationCritical, new MissingSdkCheckoutPrompt(checkout, project.Toolchain), MessageOptions.Default);
		else if(project.Toolchain?.Identity is EspressifToolchain)
		{
			// Dependencies are queried only for a toolchain of the Espressif tools; other
			// toolchains get no dependency prompt.
			BuildToolItem[] deps = PackageHelpers.FilterNotInstalled(AppHost.FrameworkCatalog.SdkManager.GetInstallItems(dir, false));
			// A null or empty list means nothing is missing, so no dependency prompt is bound.
			if(dir == null || (deps != null && deps.Length > 0))
				loadSettings.Bind(new CheckoutReport { Version = checkout.Version, Interactive = true }, MessageKind.ConfigurationCritical, new MissingDependenciesPrompt(checkout, dir, deps), MessageOptions.Default);
		}
		return CheckOutcome.Done;
	}

	class MissingSdkCheckoutPrompt : RepairPromptBase
	{
		readonly ToolchainInfo toolchain;
		readonly IDFCheckoutDatabase.IDFCheckout checkout;

		public MissingSdkCheckoutPrompt(IDFCheckoutDatabase.IDFCheckout checkout, ToolchainInfo toolchain)
		{
			this.toolchain = toolchain;
			this.checkout = checkout;
			// Retarget options come first and the install option is added last, so the prompt
			// still has a choice if enumeration throws.
			List<ProjectRepairPrompt.IOption> options = new List<ProjectRepairPrompt.IOption>();
			try
			{
				foreach (IDFCheckoutDatabase.IDFCheckout c in IDFCheckoutDatabase.LoadCheckouts(toolchain == null ? null : toolchain.ToolchainDirectory, this.toolchain.Identity is EspressifToolchain, checkout.Type))
				{
					// Only checkouts whose type equals the missing one become retarget options.
					if(c.Type == checkout.Type)
						options.Add(new RetargetOption(c));
				}
			}
			catch(Exception e)
			{
				// Enumeration failures are logged and do not stop the prompt from being built.
				Diagnostics2.Log.Error(e, "failed to enumerate IDF checkouts");
			}
			options.Add(new InstallOption(checkout));

			Prompt = new ProjectRepairPrompt.Alternative(ProjectRepairPromptIcon.Package, 
				"The selected toolchain does not contain the " + IDFCheckoutDatabase.FormatSDKType(checkout.Type) + " " + checkout.Version + " checkout.", options.ToArray());
		}

		public string Title { get { return "Missing SDK Checkout"; } }
		public ProjectRepairPrompt Prompt { get; }

		public void ApplyResolution(RepairContext decision, object allOptions)
		{
			// Options are told apart by their runtime type; a retarget option carries the checkout
			// to write.
			if(allOptions is RetargetOption)
			{
				ApplySelectedCheckout(decision, ((RetargetOption)allOptions).Checkout);
				decision.SetResult(PromptResult.OK);
			}
			else if(allOptions is InstallOption)
			{
				// For Espressif toolchains the user picks a version in a selection dialog, and a
				// null result leaves the settings unchanged. Other toolchains get the download
				// window instead, which does not change the project settings here.
				if(toolchain.Identity is EspressifToolchain)
				{
					ESPIDFSelectionDialog.ModelImpl model = new ESPIDFSelectionDialog.ModelImpl(AppHost.FrameworkCatalog.SdkManager, checkout.Version);
					string version = AppHost.GUIService.ShowModelBasedWindow<string>(model);
					if(version != null)
					{
						// Only checkouts of the same SDK type as the missing one are searched for
						// the new version.
						ApplySelectedCheckout(decision, IDFCheckoutDatabase.TryLocateBestMatch(IDFCheckoutDatabase.LoadCheckouts(null, true, checkout.Type), new IDFCheckoutDatabase.IDFCheckout { Version = version, Type = checkout.Type }));
						decision.SetResult(PromptResult.OK);
					}
				}
				else
					AppHost.ShowDialog(new ESPIDFDownloadWindow(EspressifToolchainInfo.FromToolchain(toolchain), checkout.Type, checkout.Version));
			}
			decision.SetResult(PromptResult.Cancel);
		}
		
		/// <summary>
		/// Writes to the same settings object Resolve read from: the CMake ESP-IDF extension if
		/// present, otherwise the legacy settings. Projects with neither are left unchanged.
		/// </summary>
		private void ApplySelectedCheckout(RepairContext decision, IDFCheckoutDatabase.IDFCheckout checkout)
		{
			PathSegments project = decision.Project;
			CMakeBuildSubsystemSettings.ESPIDFSettings settings = (project.Configuration.Build as CMakeBuildSubsystemSettings)?.ProjectModeSettings?.ESPIDFExtension;
			if(settings != null)
				settings.IDFCheckout = checkout;
			else
			{
				ESPIDFBuildSubsystemSettings legacySettings = project.Configuration.Build as ESPIDFBuildSubsystemSettings;
				if(legacySettings != null)
					legacySettings.IDFCheckout = checkout;
			}
		}

		class RetargetOption : ProjectRepairPrompt.IOption
		{
			public readonly IDFCheckoutDatabase.IDFCheckout Checkout;
			public RetargetOption(IDFCheckoutDatabase.IDFCheckout checkout) { Checkout = checkout; }
			public override string ToString() { return "Retarget to " + Checkout.Version; }
		}

		class InstallOption : ProjectRepairPrompt.IOption
		{
			IDFCheckoutDatabase.IDFCheckout checkout;
			public InstallOption(IDFCheckoutDatabase.IDFCheckout checkout) { this.checkout = checkout; }
			public override string ToString() { return "Try installing " + checkout.Version; }
		}
	}

	class MissingDependenciesPrompt : RepairPromptBase
	{
		readonly IDFCheckoutDatabase.IDFCheckout checkout;
		readonly string dependenciesDirectory;
		private readonly ProjectRepairPrompt prompt;

		public MissingDependenciesPrompt(IDFCheckoutDatabase.IDFCheckout checkout, string dependenciesDirectory, BuildToolItem[] missingDependencies)
		{
			this.checkout = checkout;
			this.dependenciesDirectory = dependenciesDirectory;

			Title = "Found missing ESP-IDF dependencies";
			// The count comes from the array passed in; string.Format renders a null count as an
			// empty value.
			prompt = new ProjectRepairPrompt.Alternative(ProjectRepairPromptIcon.Package, string.Format("ESP-IDF {0} is missing {1} dependencies.", checkout.Version, missingDependencies?.Length), "Install", "Ignore");
		}

		public string Title { get; }
		public ProjectRepairPrompt Prompt { get { return prompt; } }

		public void ApplyResolution(RepairContext decision, object selectedOption)
		{
			// Dependencies are installed only when the selected option is a yes answer; any other
			// option installs nothing.
			if(selectedOption is YesNoOption && ((YesNoOption)selectedOption).Value)
				AppHost.FrameworkCatalog.SdkManager.InstallMissingDependencies(AppHost.GUIService, dependenciesDirectory);
			decision.SetResult(PromptResult.Cancel);
		}
	}

	/// <summary>
	/// Data bound with each message: the checkout version and, for the dependency prompt, an
	/// interactive flag.
	/// </summary>
	private struct CheckoutReport
	{
		public string Version;
		public bool Interactive;
	}
}
