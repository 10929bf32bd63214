/*
 * Checks whether the toolchain a project refers to is present and, if not, raises a warning that
 * carries a repair action. For projects without a project file, Resolve first flags each
 * configuration whose own build settings name a toolchain the catalog cannot create. It then flags
 * the project-level toolchain when an ID or build toolchain is set but the resolved Toolchain is
 * null. The modal prompt of each MissingToolchainAction searches for a substitute on a possibly
 * replaced host. ApplyResolution takes that choice, downloads the package or searches again, and
 * writes the resulting key back into the configuration or project settings.
 */
using System;
using System.Collections.Generic;
using DownloadablePackageCatalog = VisualGDB.Backend.Packages.DownloadablePackageCatalog;

internal class ToolchainRepairCheck : IResolver2
{
	public CheckOutcome Resolve(IDataSourceContext ctx)
	{
		var settings = ctx.Project;

		var thisConfig = settings.ProjectSettings.Build as VisualGDB.Backend.Subsystems.BuildSubsystemSettingsWithToolchain;
		if (settings.ProjectFile == null)
		{
			// A null Configurations list counts as empty; configurations that override the whole
			// project settings are skipped.
			foreach (var config in settings.ProjectSettings.Configurations ?? new List<VisualGDB.VisualGDBConfiguration>())
				if (config.ProjectSettingsOverride == null)
					if (config.BuildSettingsOverride is VisualGDB.Backend.Subsystems.BuildSubsystemSettingsWithToolchain creatorConfig && AppHost.FrameworkCatalog.Toolchains.CreateToolchainByID(settings.BuildHost, null, creatorConfig.ToolchainID, default(BSPEngine.ToolchainType), ContextFlags.None) == null)
					{
						// Passing creatorConfig makes the repair rewrite this configuration's
						// toolchain ID instead of the project's.
						var info = new ToolchainTarget(creatorConfig.ToolchainID, settings.BuildHost, settings.ToolchainType);
						ctx.Bind(info, MessageKind.Warning, new MissingToolchainAction(info, creatorConfig), MessageOptions.None);
					}
		}

		// The project-level check is skipped only when there is neither a toolchain ID nor a
		// toolchain in the build settings.
		if (settings.ToolchainID.ID == null)
			if (thisConfig?.Toolchain == null)
				return CheckOutcome.Done;

		if (settings.Toolchain != null)
			return CheckOutcome.Done;
		var target = new ToolchainTarget(settings.ToolchainID, settings.BuildHost, settings.ToolchainType);
		ctx.Bind(target, MessageKind.Warning, new MissingToolchainAction(target, null), MessageOptions.None);
		return CheckOutcome.Done;
	}

	public struct ToolchainTarget
	{
		public readonly BSPEngine.ToolchainKey Key;
		public readonly ZalmeZa.Commands.RemoteHostSettings Host;
		public readonly BSPEngine.ToolchainType Kind;
		public ToolchainTarget(
			BSPEngine.ToolchainKey id,
			ZalmeZa.Commands.RemoteHostSettings remoteHost,
			BSPEngine.ToolchainType systemArchitecture)
		{
			this.Key = id;
			this.Host = remoteHost;
			this.Kind = systemArchitecture;
		}
	}

	class ToolchainChoice
	{
		public BSPEngine.ToolchainKey Key;
		public string Description;
		public override string ToString() => Description;

		/// <summary>
		/// Returns null when the search found nothing, so ApplyResolution falls through to
		/// downloading or searching again. Otherwise the description is "downloaded" if the found
		/// key equals the requested one and "substituted" if it does not.
		/// </summary>
		public static ToolchainChoice Create(BSPEngine.ToolchainKey tk, BSPEngine.ToolchainKey id)
		{
			if (id.ID == null)
                return null;
			return new ToolchainChoice
            {
                Key = id,
                Description = tk.Equals(id) ? "downloaded" : "substituted",
			};
		}
	}

	class MissingToolchainAction : RepairPromptBase
	{
		readonly ToolchainTarget info;
        readonly VisualGDB.Backend.Subsystems.BuildSubsystemSettingsWithToolchain creatorConfig;
		readonly VisualGDB.Backend.ProjectLoadChecks.ProjectRepairPrompt windowsStylePrompt;
		public MissingToolchainAction(ToolchainTarget info, VisualGDB.Backend.Subsystems.BuildSubsystemSettingsWithToolchain creatorConfig = null)
		{
			this.info = info;
			this.creatorConfig = creatorConfig;
			windowsStylePrompt = new VisualGDB.Backend.ProjectLoadChecks.ProjectRepairPrompt.ModalAction(VisualGDB.Backend.ProjectLoadChecks.ProjectRepairPromptIcon.Build,
				$"The '{info.Key}' toolchain is not installed.",
				Repair, $"Resolve...");
		}

		/// <summary>
		/// SubstituteHost may replace the host through the ref parameter before the catalog is
		/// searched.
		/// </summary>
		object Repair(VisualGDB.Backend.ProjectLoadChecks.ProjectRepairPrompt.ModalActionContext ctx)
		{
			var host = info.Host;
			ctx.SubstituteHost(ref host);

			var sub = AppHost.FrameworkCatalog.Toolchains.FindToolchain(info.Key, host, info.Kind, null);
			return ToolchainChoice.Create(info.Key, sub);
		}

        public string Title => "Missing toolchain";
        public VisualGDB.Backend.ProjectLoadChecks.ProjectRepairPrompt Prompt => windowsStylePrompt;

        public void ApplyResolution(
            RepairContext ctx, object data)
        {
            BSPEngine.ToolchainKey key;
            if (data is ToolchainChoice proposed)
				key = proposed.Key;
			else if (AppHost.ActionRunner.CanDownloadToolchains)
			{
				// Downloading serves only local toolchains; a valid remote host makes a missing
				// toolchain a hard error here.
				if (ZalmeZa.Commands.RemoteHostSettings.IsValid(info.Host))
					throw new Exception("Missing toolchain:" + info.Key.ToString());
				var items = new DownloadablePackageCatalog.PackageCatalog().FindVersion<VisualGDB.Backend.Packages.DownloadablePackageCatalog.ToolchainSummary>(info.Key.ID, info.Key.Version);
                if (items == null)
                    throw new Exception($"Don't know how to install {info.Key.ToString()}");
                // Exactly one updated package is required; any other count is treated as a
                // cancelled operation.
                if (PackageInstaller.UpdateInstalledTools(new SingleItemList2<VisualGDB.Backend.Packages.DownloadablePackageCatalog.PackageSummary>(items), false).Count != 1)
					throw new OperationCanceledException();
				key = new BSPEngine.ToolchainKey(items.PackageID, items.PackageVersion);
            }
            else
                key = AppHost.FrameworkCatalog.Toolchains.FindToolchain(info.Key, info.Host, info.Kind, null);
            if (key.ID == null)
                throw new Exception("Missing toolchain:" + info.Key.ToString());

            // Settings change only when the resolved key differs from the missing one; an equal
            // key just reports Resolved.
            if (!key.Equals(info.Key))
            {
                if (creatorConfig != null)
                    creatorConfig.ToolchainID = key;
                else
                {
                    var settings = ctx.Project;
                    // A toolchain creator override, if present, receives the key. A remote host
                    // override then substitutes it in its defaults; without one, the build
                    // settings are edited, and the method throws if those carry no toolchain.
                    settings.GetSubsystem<ToolchainCreatorOverride>(false)?.SetToolchainKey(key);
                    var hostOverride = settings.GetSubsystem<RemoteHostOverride>(false);
                    if (hostOverride != null)
                        hostOverride.SubstituteDefaultRemoteToolchainID(ctx.Source?.ProjectFilePath, info.Key, key);
                    else
                    {
                        var thisConfig = settings.ProjectSettings.Build as VisualGDB.Backend.Subsystems.BuildSubsystemSettingsWithToolchain;
                        if (thisConfig != null)
                            thisConfig.ToolchainID = key;
                        else
                            throw new Exception("Don't know how to replace the toolchain ID for this project type");
                    }
                }

                // Modified is reported in addition to Resolved only when settings were rewritten.
                ctx.SetResult(PromptResult.Modified);
            }

            ctx.SetResult(PromptResult.Resolved);
        }
    }
}
