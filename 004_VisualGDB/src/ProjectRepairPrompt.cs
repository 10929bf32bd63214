/*
 * Checks at project load that an Arduino project's build tools and its recorded platform and
 * library dependencies are present, and binds a warning with a repair prompt to the output for
 * each missing item. Resolve reads the dependency list from a ".adeps" file beside the project
 * file and looks each entry up locally first. It fetches online package or library indexes only
 * when something is missing, to find an installable match. The two nested repair classes carry the
 * prompt text and, when applied, either queue an install or install the tools, then request a
 * project reload.
 */
using System;
using System.Linq;
using VisualGDB.UI;
using VisualGDB.Backend;
using VisualGDB.Backend.Arduino;
using ArduinoPackageTypes = VisualGDB.Backend.Arduino.ArduinoPackageTypes;
using System.IO;
using BSPEngine;
using VisualGDB.Backend.ProjectLoadChecks;
using System.Windows;

internal class ArduinoPackageRepairCheck : IResolver2
{
    public CheckOutcome Resolve(IDataSourceContext output)
    {
        // This runs before the settings switch below, so the missing-tools warning appears even
        // when Arduino package checks are turned off.
        if (ImageBuilder.LocateTools(CcacheOptions.LocateMode.FindExisting) == null)
            output.Bind(typeof(MissingBuildToolsRepair), MessageKind.Warning, new MissingBuildToolsRepair(), MessageOptions.Default);

        if (!AppHost.ActionRunner.Settings.Common.ProjectLoadChecks.CheckArduinoPackages)
            return CheckOutcome.Skipped;

        // A target that is not an ArduinoProject, or has no project file path, ends the check as
        // Done rather than Skipped.
        ArduinoProject source = output.Target as ArduinoProject;
        string intermediateFolder = source?.ProjectFilePath;

        if (intermediateFolder == null)
            return CheckOutcome.Done;

        // The dependency list sits next to the project file with only the extension swapped, e.g.
        // "C:\P\Blink.proj" gives "C:\P\Blink.adeps".
        string fileName = Path.ChangeExtension(intermediateFolder, ".adeps");

        if (!File.Exists(fileName))
            return CheckOutcome.Done;

        ArduinoDependencyCollection dependencies = BSPEngine.XmlTools.LoadObject<ArduinoDependencyCollection>(fileName);

        VisualGDB.Backend.Arduino.PackageService.ArduinoCore packageDatabase = ArduinoEnvironment.Packages;
        packageDatabase.Refresh(false);

        // These are created lazily inside the loop, so each index is built or downloaded at most
        // once per call, and only when a dependency actually needs it.
        ArduinoLibraryDatabase libraryDatabase = null;
        ArduinoPackageProvider knownLibraries = null;
        bool bLibraryDatabaseDownloaded = false;

        foreach (var dependency in dependencies.Dependencies)
        {
            if (dependency.Type == ArduinoDependencyCollection.DependencyType.Platform)
            {
                // A platform counts as present if a tool location resolves for its exact key, or
                // if an installed platform matches by packager and name while ignoring version.
                if (packageDatabase.TryGetLocationForTool(dependency.Key) != null)
                    continue;

                if (packageDatabase.InstalledPlatforms.FirstOrDefault(x => x.Key.IsPartialMatch(dependency.Key, ArduinoPackageTypes.PackageKey.PartialMatchKind.PackagerAndName)).Value != null)
                    continue;

                // Despite its name, this provider holds the platform package indexes, built from
                // the expanded package index URLs on the first missing platform.
                if (knownLibraries == null)
                {
                    knownLibraries = new ArduinoPackageProvider(packageDatabase, null);
                    knownLibraries.ApplyPackageIndexes(output.Settings.UrlExpander.Expand(ArduinoEnvironment.LoadSettings().EffectivePackageIndexURLs), true);
                }

                // An exact key match wins. Otherwise the first packager-and-name match not flagged
                // as an old version is used. If neither exists, the result is null, which yields
                // the manual-install prompt.
                var matchingPackage = knownLibraries.PackageItems.OfType<ArduinoInstallableList.InstallableItem>().FirstOrDefault(x => x.Key.Equals(dependency.Key)) ??
                                        knownLibraries.PackageItems.OfType<ArduinoInstallableList.InstallableItem>().FirstOrDefault(x => x.Key.IsPartialMatch(dependency.Key, ArduinoPackageTypes.PackageKey.PartialMatchKind.PackagerAndName) && !x.IsOldVersion);

                output.Bind(dependency, MessageKind.Warning, new MissingDependencyRepair(dependency, matchingPackage), MessageOptions.Default);
            }
            else if (dependency.Type == ArduinoDependencyCollection.DependencyType.Library)
            {
                // The local library database is built and scanned from the project's library
                // directories on the first library dependency and reused for the rest.
                if (libraryDatabase == null)
                {
                    libraryDatabase = new ArduinoLibraryDatabase(source.GetLibraryDirectories(), null);
                    libraryDatabase.RefreshSourceContents();
                }

                if (libraryDatabase.GetLibrary(dependency.Key, true) != null)
                    continue;

                // The online library list is loaded only once, after the first library not found
                // locally. Later lookups search the same KnownLibraries without downloading again.
                if (!bLibraryDatabaseDownloaded)
                {
                    bLibraryDatabaseDownloaded = true;
                    libraryDatabase.LoadLibraryListFromURLs(output.Settings.UrlExpander.Expand(ArduinoEnvironment.LoadSettings().LibraryIndexURLs), true);
                }

                var library = libraryDatabase.KnownLibraries.OfType<ArduinoInstallableList.InstallableItem>().FirstOrDefault(x => x.Key.Equals(dependency.Key)) ??
                              libraryDatabase.KnownLibraries.OfType<ArduinoInstallableList.InstallableItem>().FirstOrDefault(x => x.Key.IsPartialMatch(dependency.Key, ArduinoPackageTypes.PackageKey.PartialMatchKind.PackagerAndName) && !x.IsOldVersion);

                output.Bind(dependency, MessageKind.Warning, new MissingDependencyRepair(dependency, library), MessageOptions.Default);
            }
        }

        return CheckOutcome.Done;

    }

    private class MissingDependencyRepair : RepairPromptBase
    {
        private ArduinoInstallableList.InstallableItem matchInfo;

        private readonly string itemName;
        private readonly ProjectRepairPrompt prompt;

        public MissingDependencyRepair(ArduinoDependencyCollection.Dependency dependency, ArduinoInstallableList.InstallableItem knownLibrary)
        {
            this.matchInfo = knownLibrary;

            ArduinoPackageTypes.PackageKey key = dependency.Key;

            // e.g. a Library dependency named "Servo" gives the title "Missing Arduino Library:
            // Servo".
            itemName = string.Format("Missing Arduino {0}: {1}", dependency.Type, dependency.Key.Name);
            // With no installable match, the prompt is informational and asks for manual
            // installation. With a match, it offers an Install/Ignore choice.
            if (knownLibrary == null)
                prompt = new ProjectRepairPrompt.Simple(ProjectRepairPromptIcon.Warning, string.Format("The '{0}' {1} by '{2}', version '{3}' was not found on this computer. Please try installing it manually.", key.Name, dependency.Type, key.Packager, key.Version));
            else
                prompt = new ProjectRepairPrompt.Alternative(ProjectRepairPromptIcon.Package, string.Format("The '{0}' {1} was not found on this computer. {2} can install it automatically.", knownLibrary.Title, dependency.Type, "VisualGDB"), "Install", "Ignore");
        }

        public string Title
        {
            get
            {
                return itemName;
            }
        }

        public ProjectRepairPrompt Prompt
        {
            get
            {
                return prompt;
            }
        }

        /// <summary>
        /// The action argument is not inspected. With a match, the item is queued for installation
        /// and a reload is requested. Without one, nothing happens.
        /// </summary>
        public void ApplyResolution(RepairContext projectLoadCheckInfo, object action)
        {
            if (matchInfo != null)
            {
                projectLoadCheckInfo.AddObjectToInstall(matchInfo);
                projectLoadCheckInfo.SetResult(PromptResult.ReloadProject);
            }
        }
    }

    private class MissingBuildToolsRepair : RepairPromptBase
    {
        public string Title
        {
            get
            {
                return "Missing Arduino Build Tools";
            }
        }

        public ProjectRepairPrompt Prompt
        {
            get
            {
                return prompt;
            }
        }

        public void ApplyResolution(RepairContext projectLoadCheckInfo, object action)
        {
            // Only an explicit YesNoOption whose Value is false cancels. Any other action,
            // including null, goes on to install the tools.
            YesNoOption option = action as YesNoOption;

            if (option != null)
            {
                if (!option.Value)
                    return;
            }

            // Install mode is used here, whereas Resolve only looked for existing tools. The
            // reload lets the project pick up the newly installed tools.
            ImageBuilder.LocateTools(CcacheOptions.LocateMode.Install);
            projectLoadCheckInfo.SetResult(PromptResult.ReloadProject);
        }

        private readonly ProjectRepairPrompt prompt = new ProjectRepairPrompt.Alternative(ProjectRepairPromptIcon.Package, "The Arduino build tools required by this project are missing", "Install", "Ignore");
    }

}
