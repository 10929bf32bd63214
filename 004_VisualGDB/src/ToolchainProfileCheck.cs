/*
 * Project-load check for VisualGDB-platform configurations. It expands the active configuration's
 * toolchain macros in one call and warns when a Makefile configuration uses that platform.
 * Otherwise it decides whether the toolchain profile directory is missing or invalid, and binds an
 * auto-repairable message whose resolution finds the toolchain definition by the project's key and
 * resynchronizes it. The RebuildMissingToolchainProfiles setting is read twice: No ends the check
 * before any profile test, and Ask gives the repair its prompt.
 */
using BSPEngine;
using Microsoft.Win32;
using Dravidor;
using ZalmeZa.Commands;
using System;
using System.Linq;
using VisualGDB.Backend;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.ProjectLoadChecks;
using VisualGDB.Interfaces.Plugins;

class ToolchainProfileCheck : IResolver2
{
    public CheckOutcome Resolve(IDataSourceContext context)
    {
        if (!AppHost.ActionRunner.Settings.Common.ProjectLoadChecks.CheckMSBuildToolchains)
            return CheckOutcome.Skipped;

        BuildTarget3 pr = context.Source;
        if (pr == null)
            return CheckOutcome.Skipped;

        var cfg = pr.VCProject.Configurations.FirstOrDefault(c => c.NameIncludingPlatform == pr.ActiveConfiguration);
        if (cfg != null)
        {
            // The six macros are expanded together and split on '|': index 0 is the settings file,
            // 2 the profile directory, 3 the toolchain ID and 5 the configuration type. A null
            // expansion becomes a single empty element and fails the length test.
            var expanded = (cfg.ExpandMacros("$(VisualGDBSettingsFile)|$(ToolchainDir)|$(ToolchainProfile)|$(ToolchainID)|$(ToolchainVersion)|$(ConfigurationType)") ?? "").Split('|');
            // A non-empty settings file with no unexpanded "$(" left means VisualGDBSettingsFile
            // is really defined. A value containing '|' would shift the indexes and make the count
            // differ from 6.
            if (expanded.Length == 6 && expanded[0] != "" && !expanded[0].Contains("$(") && cfg.PlatformName == "VisualGDB")
            {
                if (expanded[5] == "Makefile")
                {
                    // The type itself serves as the bound state, and this warning's resolution
                    // does nothing.
                    context.Bind(typeof(InconsistentConfigurationCheck), MessageKind.Configuration, new InconsistentConfigurationCheck(), MessageOptions.Default);

                    return CheckOutcome.Done;
                }

                if ((AppHost.ActionRunner.Settings.Common.Other.RebuildMissingToolchainProfiles == VisualGDB.VisualGDBSettings.YesNoAsk.No))
                    return CheckOutcome.Done;


                string toolchainProfileDir = expanded[2];

                string canonicalDir = System.IO.Path.Combine(AppHost.DataDirectory, "ToolchainProfiles");

                bool isCanonicalLocation = toolchainProfileDir.StartsWith(canonicalDir, StringComparison.InvariantCultureIgnoreCase);
                bool isMissing = false;
                // A directory under the canonical ToolchainProfiles folder is validated even if it
                // does not exist, so a deleted canonical profile counts as missing. A directory
                // elsewhere is validated only when it exists.
                if (toolchainProfileDir != "")
                {
                    if (isCanonicalLocation || System.IO.Directory.Exists(toolchainProfileDir))
                    {
                        if (!ProjectSynchronizer.IsValidToolchainProfileDirectory(toolchainProfileDir))
                        {
                            isMissing = true;
                        }
                    }
                }
                if (toolchainProfileDir == "" && expanded[3] != "")
                    isMissing = true;


                var host = context.Project;
                // Without a resolved toolchain the repair prompt cannot be built, so the check
                // reports Incomplete instead of Done, even when nothing is missing.
                if (host.Toolchain == null)
                    return CheckOutcome.Incomplete;

                if (isMissing)
                {
                    Diagnostics2.Log.Info("Found a missing toolchain profile. Expanded var snapshot: " + string.Join("\n", expanded));
                    var info = new ToolchainRepairState
                    {
                        ProjectKey = host.ToolchainID,
                        HostSettings = host.BuildHost
                    };

                    context.Bind(info,
                        MessageKind.Toolchain,
                        new MissingToolchainProfileCheck(host.Toolchain),
                        MessageOptions.AutoRepairable);
                }


            }
        }

        return CheckOutcome.Done;
    }

    private class InconsistentConfigurationCheck : RepairPromptBase
    {
        public string Title { get; } = "Inconsistent Configuration Type";

        public ProjectRepairPrompt Prompt { get; }

        public InconsistentConfigurationCheck()
        {
            var text = "Found a non-MSBuild configuration using the VisualGDB platform. This is unsupported and may cause unexpected behavior. " +
                "Please use the 'VisualGDB' platform for MSBuild configurations and other platform for non-MSBuild configurations.";

            this.Prompt = new ProjectRepairPrompt.Simple(ProjectRepairPromptIcon.Warning, text);
        }

        public void ApplyResolution(RepairContext context, object state)
        {
        }
    }


    private class MissingToolchainProfileCheck : RepairPromptBase
    {
        public string Title { get; } = "Missing Toolchain Profile";

        public ProjectRepairPrompt Prompt { get; }

        public MissingToolchainProfileCheck(ToolchainInfo expectedCandidate)
        {
            // This is reached only when the setting is Yes or Ask, since No returns earlier.
            // Prompt is assigned only for Ask.
            if ((AppHost.ActionRunner.Settings.Common.Other.RebuildMissingToolchainProfiles == VisualGDB.VisualGDBSettings.YesNoAsk.Ask))
            {
                Prompt = new ProjectRepairPrompt.Alternative(
                    ProjectRepairPromptIcon.Build,
                    $"The {expectedCandidate} toolchain is missing the .props files required by the MSBuild projects. VisualGDB can automatically regenerate them.",
                    "Repair", "Ignore");
            }
        }

        public void ApplyResolution(RepairContext context, object state)
        {
            var option = state as YesNoOption;
            // Only an explicit false YesNoOption stops the repair. Any other state, including
            // null, proceeds.
            if (option != null && !option.Value)
                return;

            var host = context.Project;
            string configurationName = context?.Source?.ActiveConfiguration;
            IVCConfiguration cfg = context?.Source?.VCProject.Configurations.FirstOrDefault(c => c.NameIncludingPlatform == configurationName);
            if (host == null || cfg == null)
                return;

            // For a Linux-subsystem build host, a RemoteBuildHost of "localhost" is replaced by
            // the host name the resolver returns, before the toolchain is resynchronized.
            if (host.BuildHost?.Transport == TransportType.LinuxSubsystem && cfg.ExpandMacros("$(RemoteBuildHost)") == "localhost")
                cfg.SetCustomPropertyValue("ConfigurationGeneral", "RemoteBuildHost", HostResolver.Resolve(host.BuildHost).HostName);

            var key = host.ToolchainID;
            // The ID must match, and the version is compared only when the project's key has one,
            // so an empty version takes the first toolchain with that ID.
            var toolchain = AppHost.FrameworkCatalog.Toolchains.AllToolchains.FirstOrDefault(t => t.UniqueID == key.ID && (string.IsNullOrEmpty(key.Version) || t.Key.Version == key.Version)) ?? throw new Exception("Could not locate the original toolchain definition");
            ProjectSynchronizer.SynchronizeToolchain(toolchain, host.BuildRunner, host.BuildEnv, true);
            context.SetResult(PromptResult.Repaired);
        }
    }

    private struct ToolchainRepairState
    {
        public ToolchainKey ProjectKey;
        public RemoteHostSettings HostSettings;
    }
}
