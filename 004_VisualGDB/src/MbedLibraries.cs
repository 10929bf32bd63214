/*
 * Implements the mbed project backend: adding files, renaming, excluding and removing items,
 * choosing target platforms and managing local libraries. Exclusions are written as rules into
 * .mbedignore files. Libraries are created, added or removed by running mbed-cli commands, whose
 * results MbedCommandSession handles. LocalLibraries and DeletedTests hold pending changes in
 * memory; FilterProjectEntries applies them to folder nodes and ResetCaches discards them. Most
 * changes end with BeforeLocalSupportFilesModified and RecalculateRegisteredTargetRules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.Backend;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.Common_GUI.WPF.Embedded;
using VisualGDB.ExternalProjectSubsystems.Embedded.mbed;

internal partial class MbedLibraries : ProjectBackendBase
{
    public override void AddFiles(BuildTarget target, ResourcePath[] files, BuildContext context, AdvancedProjectHelpers.VirtualSourceFolder folder, BuildMode mode = BuildMode.Default)
    {
        ThrowIfIncompatible();
        // The target's metadata must be a SourceNodeBase with a known root directory; otherwise
        // the call fails before any file is examined.
        var rootDirectory = (target.Metadata.Info as SourceNodeBase)?.RootSourceDirectory;
        if (rootDirectory == null)
            throw new Exception("Unknown root source directory for target");

        string baseDirectoryForEvaluations= GetItemPath(target);

        var inRootDirectoryFiles = new List<ResourcePath>();
        var outsideRootDirectoryFiles = new List<ResourcePath>();
        var ignoredFiles = new List<ResourcePath>();

        foreach (var f in files)
        {
            // A path that starts with .. relative to the root lies outside it; such files are only
            // reported and are never registered.
            if (f.RelativeTo(rootDirectory).Normalized.StartsWith(".."))
                outsideRootDirectoryFiles.Add(f);
            else
                inRootDirectoryFiles.Add(f);
        }

        if (outsideRootDirectoryFiles.Count > 0)
            DebugNotice.Warning(string.Format(
                "The following files are outside the source directory for {0} and will be ignored by mbed:\r\n{1}",
                PathNames.GetFileName(target.FullPath),
                string.Join("\r\n", outsideRootDirectoryFiles.Select(x => "\t" + x.NonRelativeFullPath).ToArray())));

        IgnoreFilter ignore = new IgnoreFilter(".mbedignore");
        {
            List<IgnoreFilter.IgnoreRule> outMatchingRecords= new List<IgnoreFilter.IgnoreRule>();
            // Every file, including those outside the root, is checked against the .mbedignore
            // rules, and the rules that match are collected.
            foreach (var f in files)
            {
                if (ignore.IsMatching(f.NonRelativeFullPath, outMatchingRecords))
                    ignoredFiles.Add(f);
            }

            // If any rule matched, the user chooses between editing the ignore files and leaving
            // the ignored files out of registration.
            if (outMatchingRecords.Count > 0)
            {
                var ignoreDesc = string.Join("\r\n", outMatchingRecords.Select(x => "  " + Path.GetFullPath(x.SourceIgnoreFile)).Distinct().ToArray());
                if (DebugNotice.AskQuestion(
                        $"Some of the added files are excluded from build via the following .mbedignore files:\r\n{ignoreDesc}.\r\nDo you want to automatically edit them, removing the exclusion rules?"))
                {
                    // Grouping by ignore file reads and writes each file once; Except removes the
                    // matching lines and also collapses duplicate lines in that file.
                    foreach (var byFile in outMatchingRecords.GroupBy(x => x.SourceIgnoreFile))
                    {
                        string[] lines = File.ReadAllLines(byFile.Key);
                        lines = lines.Except(byFile.Select(x => x.MatchingLine)).ToArray();
                        File.WriteAllLines(byFile.Key, lines);
                    }
                }
                else
                    inRootDirectoryFiles = inRootDirectoryFiles.Except(ignoredFiles).ToList();
            }

            // Only the in-root files that are not still excluded are registered, under the
            // target's full path, and the project is then saved.
            RegisterFiles(baseDirectoryForEvaluations, inRootDirectoryFiles);

            Project.SaveChanges();
        }
    }

    protected override void ApplyRenameOrRemove(ImageBuilder<ProjectType, ProjectImages.ExternalProjectImageIndex, BuildTarget>.ResolverEntry target, string oldName, string newName, ResourcePath[] deletedFiles, bool checkForEmptyFolder)
    {
        string parent = Project.GetTargetLocation(target.Item).FullPath;

        if (newName != null)
            Directory.Move(parent, PathNames.CombineNormalized(Path.GetDirectoryName(parent), PathNames.GetFileName(newName)));
        else if (checkForEmptyFolder)
            FileOperations.AutoDeleteEmptyFolder(parent);
        else
            AddToMbedIgnore(parent, "/*");
    }

    public void SelectPlatforms()
    {
        try
        {
            // MCU names currently chosen across all configurations; configurations without an mbed
            // extension or an MCU name are skipped.
            var original = Project.Settings.Configurations.Select(x => (x.BuildSettingsExtension as MbedBuildSubsystemSettingsExtension)?.MCUName).WhereNotNull().ToArray();
            var libDir = PackagePaths.Expand((Project?.Settings.Build as MbedBuildSubsystemSettings)?.SharedCheckout, Project.ProjectLocation.FullPath);
            var dlg = new EmbeddedPlatformsWindow(new EmbeddedPlatformSelection(Project.ProjectLocation.FullPath, libDir, original));

            if(ToolchainRegistry.ShowDialog(dlg) == true)
            {
                var platforms = dlg.CheckedPlatforms ?? new string[0];
                // Comparing with the dialog result gives the platforms to add and the platforms to
                // drop; a null result counts as nothing checked, so every original platform is
                // dropped.
                var toEmbed = platforms.Except(original).ToArray();
                var toUnembed = original.Except(platforms).ToArray();


                List<LibraryEntry> toEmbedMappings = new List<LibraryEntry>();
                List<LibraryEntry> toUnembedMappings = new List<LibraryEntry>();

                foreach(var e in toEmbed)
                    Project.PlatformMappings.FindAllPlatforms(e, toEmbedMappings);

                foreach (var e in toUnembed)
                    Project.PlatformMappings.FindPlatforms(e, toUnembedMappings);

                // Directories of newly embedded platforms are expanded in the explorer, and those
                // of removed platforms are collapsed, compared case-insensitively.
                foreach (var d in toEmbedMappings.Select(x => x.ExampleEmbeddedDirectory).Distinct())
                    ToolchainRegistry.Instance.Ide?.Explorer.ExpandFolder(d, null, false);

                var platformsToCollapse = toUnembedMappings.Select(x => x.ExampleEmbeddedDirectory).ToHashSet(StringComparer.InvariantCultureIgnoreCase);

                ToolchainRegistry.Instance.Ide?.CollapseFolders(x => platformsToCollapse.Contains(x));
            }
        }
        catch (Exception ex)
        {
            DebugNotice.ShowError(ex);
        }
    }

    protected override string GetItemPath(BuildTarget target)
    {
        return target?.FullPath;
    }

    protected override void TryExcludeItem(ImageBuilder<ProjectType, ProjectImages.ExternalProjectImageIndex, BuildTarget>.ItemEntry target, string folder, bool createIfNotPresent, out bool retryNeeded)
    {
        // With a folder, the item is mapped to it; without one, it is excluded through .mbedignore
        // unless createIfNotPresent is set, in which case nothing is written. A retry is never
        // requested.
        if (folder != null)
            target.AddMapping(folder, false);
        else if (!createIfNotPresent)
            AddToMbedIgnore(target.FullPath, "");
        retryNeeded = false;
    }
    private void AddToMbedIgnore(string folder, string suffix="")
    {
        folder = Path.GetFullPath(folder);
        string containingProjectRootDir;
        if (PathExtensions.IsSameOrSubdirectoryOf(folder, Project.ProjectLocation.FullPath))
            containingProjectRootDir = Project.ProjectLocation.FullPath;
        else
            containingProjectRootDir = Path.GetDirectoryName(folder);

        containingProjectRootDir = Path.GetFullPath(containingProjectRootDir);

        var ignoreFile = Path.Combine(containingProjectRootDir, ".mbedignore");

        List<string> existingLines = new List<string>();
        if (File.Exists(ignoreFile))
            existingLines.AddRange(File.ReadAllLines(ignoreFile));

        string relativePath = PathExtensions.GetRelativeNameFromDirectory(containingProjectRootDir, folder, false).Replace('\\', '/');

        existingLines.Add(relativePath + suffix);

        // The whole file is rewritten, with the existing lines kept and the new rule last.
        File.WriteAllLines(ignoreFile, existingLines.ToArray());
    }

    public override bool GetItemState(ImageBuilder<ProjectType, ProjectImages.ExternalProjectImageIndex, BuildTarget>.ItemEntry item, out ItemState result)
    {
        if (!base.GetItemState(item, out result))
            return false;

        // Any item the base accepts is reported as Managed, whatever state the base computed.
        result = ItemState.Managed;
        return true;
    }

    protected override void ResetCaches()
    {
        base.ResetCaches();
        // Clearing these discards library names and hidden tests recorded since the last reset.
        LocalLibraries.Clear();
        DeletedTests.Clear();
    }

    public override ProjectEntry[] FilterProjectEntries(ProjectEntry[] input)
    {
        foreach (var part in input.EnsureNotNull())
            foreach (var mapping in (part.Contents?.Files).EnsureNotNull())
                if (mapping.Value.Info is FolderNode folderNode)
                {
                    folderNode.LocalLibraries = LocalLibraries.ToArray();
                    if (folderNode.TestEntries != null)
                    {
                        for (int i = 0; i < folderNode.TestEntries.Count; i++)
                        {
                            // Tests whose folder name was removed are dropped; i-- keeps the index
                            // on the element that moved into the removed slot.
                            if (DeletedTests.Contains(folderNode.TestEntries[i].Folder.Name ?? ""))
                                folderNode.TestEntries.RemoveAt(i--);
                        }
                    }
                }

        return base.FilterProjectEntries(input);
    }

    /// <summary>
    /// Built from the project's BSP directory and location; it supplies the mbed tool path and
    /// feeds the library version window.
    /// </summary>
    MbedBoardManager CreateBoardManager() => new MbedBoardManager(((ExtensionFilter)Project).SupportEntries.BspDirectory, Project.ProjectLocation.FullPath);

    public void ChangeLibraryVersion(FileNode library)
    {
        ThrowIfIncompatible();
        // Rules are recalculated only when the version window reports a change.
        if (MbedLibraryVersionWindow.RunOrThrow(library.ReferenceFile, CreateBoardManager()))
        {
            BeforeLocalSupportFilesModified();
            Project.RecalculateRegisteredTargetRules(false, null);
        }
    }

    public void RemoveLibrary(string lib, bool deleteFiles)
    {
        ThrowIfIncompatible();
        BeforeLocalSupportFilesModified();
        // With deleteFiles the library is removed by running mbed rm lib; without it, no command
        // runs and only the rules are recalculated.
        AddLocalLibrary(lib, deleteFiles ? "rm " + lib : null, null);
    }

    /// <summary>
    /// Records name in LocalLibraries and refreshes the tree at once; when there is a command, rule
    /// recalculation waits for MbedCommandSession, which removes name again if the command fails.
    /// </summary>
    private void AddLocalLibrary(string name, string cmd, Action onSuccess)
    {
        ThrowIfIncompatible();
        LocalLibraries.Add(name);
        Project.RefreshTree();
        if(cmd != null)
        {
            BeforeLocalSupportFilesModified();
            MbedCLIRunner.RunMBedCommands(MbedToolLocator.Instance.GetExecutablePath(CreateBoardManager()), cmd, Project.ProjectLocation.FullPath, new MbedCommandSession(this, name, onSuccess));
        }
        else
        {
            BeforeLocalSupportFilesModified();
            Project.RecalculateRegisteredTargetRules(false, null);
        }
    }

    public void AddNewLibrary()
    {
        ThrowIfIncompatible();
        try
        {
            var name = ToolchainRegistry.Services.CommonDialogs.AskForString("Enter the Library Name", "Please enter the new library name:", null, "Name:", null);
            if (string.IsNullOrEmpty(name))
                return;
            // Names with spaces, or names that match an existing directory in the project, are
            // rejected; the catch below shows the exception to the user.
            if (name.Contains(" "))
                throw new Exception("Library names cannot contain spaces");
            if (Directory.Exists(Path.Combine(Project.ProjectLocation.FullPath, name)))
                throw new Exception($"{name} already exists");

            // Runs mbed new --library name, and only after it succeeds writes a stub name.cpp into
            // the new name folder.
            AddLocalLibrary(name, $"new --library {name}", () =>
            {
                File.WriteAllText(Project.ProjectLocation.FullPath + "\\" + name + "\\" + name + ".cpp", "//TODO: place your library code here");
            });
        }
        catch (Exception ex)
        {
            DebugNotice.ShowError(ex);
        }
    }

    public void AddOnlineLibrary()
    {
        try
        {
            var libUrl = ToolchainRegistry.Services.CommonDialogs.AskForString("Enter the Online Library URL", "Please enter the online library URL:", null, "URL:", null);
            if (string.IsNullOrEmpty(libUrl))
                return;

            // PathNames.GetFileName of the URL becomes the library name tracked while mbed add
            // runs.
            AddLocalLibrary(PathNames.GetFileName(libUrl), $"add {libUrl}", null);
        }
        catch (Exception ex)
        {
            DebugNotice.ShowError(ex);
        }
    }

    protected override PropertySheet CreateProperties(ConfigurationContext<BuildTarget> context, ResourcePath entry, out RuleSet registry)
    {
        // The property database is built with the MBED, STATIC_LIBRARY and GCC tags and the mbed
        // project.prop rules file.
        return CreateTargetPropertyDatabase<BuildTarget, RuleSet>(context, entry,
            new[] {"MBED", "STATIC_LIBRARY", "GCC"}, 
            @"Rules\PropertyEngine\mbed\project.prop", out registry);
    }

    protected override BrowseItem CreateRuleEngine(ConfigurationContext<BuildTarget> context, ResourcePath entry)
    {
        // Uses m_RuleCache, the cache that AddBuildFlags invalidates when flags change.
        return CreateBrowseItem<MbedRuleEngine, MbedRuleEngine.RuleKind>(context, entry, m_RuleCache, m_RuleOptions);
    }
}
