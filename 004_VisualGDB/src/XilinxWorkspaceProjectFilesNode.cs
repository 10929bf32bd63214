/*
 * Builds the project-tree nodes for a Vitis workspace: a root workspace node, one node per
 * platform, and one per CPU domain group. Each node's GetChildNodes returns the parsed objects to
 * show under it. The workspace flag ShowPlatformContentsOnRootLevel decides where systems, apps,
 * built-in apps and imported apps appear: under the root when it is set, otherwise under the
 * platform they belong to. GetCheckState answers whether a command applies to a node, and
 * SetCheckState carries the command out, so the two must list the same commands.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using MeldeTia.Tools;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx;
using VisualGDB.Common_GUI.WPF.Embedded.Xilinx;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend;
using static VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace;

/// <summary>
/// Root node of the tree; its key and label come from the project file path rather than from the
/// parsed workspace.
/// </summary>
internal class VitisWorkspaceItem : BackendItemNode<ParsedVitisWorkspace>
{
    public VitisWorkspaceItem(XilinxVitisProject project, ParsedVitisWorkspace workspace)
        : base(project, workspace, true)
    {
        UniqueKey = new BrowseSettings(project.ProjectFilePath, project.ProjectFilePath, false);
        IsRootNode = true;
        DefaultImageIndex = ExternalProjectImages.ExternalProjectImageIndex.Xilinx;
    }

    protected override void SetLabel(ParsedVitisWorkspace workspace)
    {
        // Both values are rebuilt from GUI.ProjectFilePath on each relabel, so a path ending in
        // "Demo.ext" shows as "Demo".
        UniqueKey = new BrowseSettings(GUI.ProjectFilePath, GUI.ProjectFilePath, false);
        DisplayName = Path.GetFileNameWithoutExtension(GUI.ProjectFilePath);
    }

    /// <summary>
    /// Runs a command rather than storing a state. ConfigureBsp receives GetBspScopes as a
    /// delegate, so the XSCT query runs only when ConfigureBsp calls it. Unhandled commands go to
    /// the base class.
    /// </summary>
    protected override void SetCheckState(ICommandSource args, object command)
    {
        if (command is ProjectTreeCommand)
        {
            switch ((ProjectTreeCommand)command)
            {
                case ProjectTreeCommand.ReloadProject:
                    GUI.RebuildProject(CoderefreshInitializationType.EnvironmentCheckNeeded | CoderefreshInitializationType.ReplaceWithNewCoder);
                    return;
                case ProjectTreeCommand.ConfigureBsp:
                    GUI.ConfigureBsp(GetBspScopes);
                    return;
            }
        }

        base.SetCheckState(args, command);
    }

    /// <summary>
    /// Returns true for exactly the two commands that SetCheckState handles here; adding a command
    /// to one method needs the other too.
    /// </summary>
    protected override bool? GetCheckState(object command)
    {
        if (command is ProjectTreeCommand)
        {
            ProjectTreeCommand id = (ProjectTreeCommand)command;
            if (id == ProjectTreeCommand.ReloadProject || id == ProjectTreeCommand.ConfigureBsp)
                return true;
        }

        return base.GetCheckState(command);
    }

    protected override BrowseObjectHost<XilinxVitisProject, ExternalProjectImages.ExternalProjectImageIndex, ParsedTarget, ProjectViewFactory, ParsedVitisWorkspace>.BrowseObject CreateBrowseObject()
    {
        return new BrowseObjectImpl(this).Annotate(Label, "Vitis Workspace");
    }

    /// <summary>
    /// Platforms always come first; the remaining children are added only when platform contents
    /// are shown at root level.
    /// </summary>
    protected override IEnumerable<IIdentifiable> GetChildNodes(ParsedVitisWorkspace workspace)
    {
        List<IIdentifiable> result = new List<IIdentifiable>();
        foreach (ParsedPlatform platform in workspace.Platforms)
            result.Add(platform);

        if (workspace.ShowPlatformContentsOnRootLevel)
        {
            // Systems are keyed by name, with a null name mapped to "". Each app group removes the
            // system it claims, so after the loop only systems without apps remain.
            Dictionary<string, ParsedSystem> systems = workspace.Systems.ToOverridingDictionary(s => s.Name ?? "", null);
            foreach (IGrouping<string, ParsedApp> group in workspace.Apps.GroupBy(app => app.System))
            {
                // An app whose system is unknown still gets a node, with a null ParsedSystem; a
                // null group key is looked up as "" but labelled "???".
                ParsedSystem system = systems.GetOrDefault(group.Key ?? "");
                systems.Remove(group.Key ?? "");
                // Apps are sorted by lower-cased name, and a null name sorts as "".
                result.Add(new SystemNode
                {
                    ParsedSystem = system,
                    SystemName = group.Key ?? "???",
                    Apps = group.OrderBy(app => app.Name?.ToLower() ?? "").ToArray()
                });
            }

            // Leftover systems get empty app lists: with systems A and B and apps only in A, A is
            // listed with its apps and then B with none.
            foreach (KeyValuePair<string, ParsedSystem> entry in systems)
                result.Add(new SystemNode { ParsedSystem = entry.Value, SystemName = entry.Key, Apps = new ParsedApp[0] });

            // Collects the built-in app of every domain on every platform; null entries are left
            // out, and the folder is added only if at least one remains.
            SpecialApp[] specialApps = workspace.Platforms
                .SelectMany(p => p.DomainGroups.EnsureNotNull().SelectMany(g => g.Domains.Select(d => d.BuiltInApp)))
                .WhereNotNullArray();
            if (specialApps.Length != 0)
                result.Add(new FolderModel(specialApps, null));

            // At root level every imported application is listed, whatever platform it names.
            foreach (ExternallyBuiltXilinxApplication app in GUI.Settings.ProjectModeSettings.ExternalApplications)
                result.Add(new ImportedAppModel(GUI.ProjectLocation.LocalPath, app));
        }

        return result;
    }

    /// <summary>
    /// Asks XSCT for the BSP scopes of the whole workspace.
    /// </summary>
    private ISelectableXilinxBSPScope[] GetBspScopes()
    {
        return GUI.XsctInstance.GetWorkspaceBspScopes(Object);
    }

    /// <summary>
    /// Properties object for the workspace node; FullPath is null while no workspace is attached.
    /// </summary>
    public class BrowseObjectImpl : BrowseObjectHost<XilinxVitisProject, ExternalProjectImages.ExternalProjectImageIndex, ParsedTarget, ProjectViewFactory, ParsedVitisWorkspace>.BrowseObjectBase<VitisWorkspaceItem>
    {
        public string FullPath
        {
            get { return Object?.FullPath; }
        }

        public BrowseObjectImpl(VitisWorkspaceItem xilinxWorkspaceItem)
            : base(xilinxWorkspaceItem)
        {
        }
    }
}

/// <summary>
/// Node for one platform; it also holds systems and apps when the workspace does not show them at
/// root level.
/// </summary>
internal class VitisPlatformItem : BackendItemNode<ParsedPlatform>
{
    public VitisPlatformItem(XilinxVitisProject project, ParsedPlatform platform)
        : base(project, platform, true)
    {
        DefaultImageIndex = ExternalProjectImages.ExternalProjectImageIndex.GreenChip;
    }

    protected override void SetLabel(ParsedPlatform platform)
    {
        DisplayName = Path.GetFileNameWithoutExtension(platform.Name);
    }

    protected override BrowseObjectHost<XilinxVitisProject, ExternalProjectImages.ExternalProjectImageIndex, ParsedTarget, ProjectViewFactory, ParsedPlatform>.BrowseObject CreateBrowseObject()
    {
        return new BrowseObjectImpl(this).Annotate(Label, "Vitis Platform");
    }

    /// <summary>
    /// Domain groups are always listed; the rest mirrors the workspace node but is limited to this
    /// platform.
    /// </summary>
    protected override IEnumerable<IIdentifiable> GetChildNodes(ParsedPlatform platform)
    {
        List<IIdentifiable> result = new List<IIdentifiable>();
        result.AddRange(platform.DomainGroups);

        ParsedVitisWorkspace workspace = platform.ContainingWorkspace;
        if (workspace != null && !workspace.ShowPlatformContentsOnRootLevel)
        {
            // Only systems whose platform lookup returns this platform are kept, so a system with
            // no resolvable platform appears under no platform.
            Dictionary<string, ParsedSystem> systems = workspace.Systems
                .Where(s => workspace.TryLookupPlatformForSystem(s) == platform)
                .ToOverridingDictionary(s => s.Name ?? "", null);

            foreach (IGrouping<string, ParsedApp> group in workspace.Apps.GroupBy(app => app.System))
            {
                ParsedSystem system = systems.GetOrDefault(group.Key ?? "");
                // App groups whose system is not in the filtered map are skipped here, whereas the
                // root view would still give them a node.
                if (system != null)
                {
                    systems.Remove(group.Key ?? "");
                    ParsedPlatform systemPlatform = workspace.TryLookupPlatformForSystem(system);
                    if (systemPlatform == null || systemPlatform == platform)
                    {
                        result.Add(new SystemNode
                        {
                            ParsedSystem = system,
                            SystemName = group.Key ?? "???",
                            Apps = group.OrderBy(app => app.Name?.ToLower() ?? "").ToArray()
                        });
                    }
                }
            }

            foreach (KeyValuePair<string, ParsedSystem> entry in systems)
                result.Add(new SystemNode { ParsedSystem = entry.Value, SystemName = entry.Key, Apps = new ParsedApp[0] });

            // Built-in apps come only from this platform's own domains.
            SpecialApp[] specialApps = platform.DomainGroups.EnsureNotNull()
                .SelectMany(g => g.Domains.Select(d => d.BuiltInApp))
                .WhereNotNullArray();
            if (specialApps.Length != 0)
                result.Add(new FolderModel(specialApps, null));

            foreach (ExternallyBuiltXilinxApplication app in GUI.Settings.ProjectModeSettings.ExternalApplications)
            {
                // Imported apps are matched by exact string equality of the platform name.
                if (app.PlatformName == platform.Name)
                    result.Add(new ImportedAppModel(GUI.ProjectLocation.LocalPath, app));
            }
        }

        return result;
    }

    public override object ItemKind
    {
        get { return ProjectTreeCommand.ShowProperties; }
    }

    /// <summary>
    /// Build, clean and BSP commands are offered only while no action session is busy; a missing
    /// session counts as not busy. ProgramFpga is always offered.
    /// </summary>
    protected override bool? GetCheckState(object command)
    {
        if (command is ProjectTreeCommand)
        {
            switch ((ProjectTreeCommand)command)
            {
                case ProjectTreeCommand.Build:
                case ProjectTreeCommand.Rebuild:
                case ProjectTreeCommand.Clean:
                case ProjectTreeCommand.ConfigureBsp:
                case ProjectTreeCommand.RegenerateBsp:
                    return AppHost.ActionRunner.ActiveSession?.IsBusy != true;
                case ProjectTreeCommand.ProgramFpga:
                    return true;
            }
        }

        return base.GetCheckState(command);
    }

    protected override void SetCheckState(ICommandSource args, object command)
    {
        if (command is ProjectTreeCommand)
        {
            ProjectTreeCommand id = (ProjectTreeCommand)command;
            switch (id)
            {
                case ProjectTreeCommand.Build:
                case ProjectTreeCommand.Rebuild:
                    // Build and Rebuild send the same request, naming the platform, and IsEnabled
                    // is true only for Rebuild. Clean differs in passing true as the second
                    // argument.
                    GUI.QueueBuildRequest(new ProjectEntry.TextEntry { Text = Object.Name, IsEnabled = id == ProjectTreeCommand.Rebuild }, false, true);
                    return;
                case ProjectTreeCommand.Clean:
                    GUI.QueueBuildRequest(new ProjectEntry.TextEntry { Text = Object.Name }, true, true);
                    return;
                case ProjectTreeCommand.ProgramFpga:
                    GUI.ShowProgramFpgaDialog(Object);
                    return;
                case ProjectTreeCommand.ConfigureBsp:
                    GUI.ConfigureBsp(GetBspScopes);
                    return;
                case ProjectTreeCommand.RegenerateBsp:
                    // Declining the confirmation leaves the BSPs untouched.
                    if (Dialogs2.Confirm("This will overwrite any changes to drivers, libraries or Makefiles in the BSPs generated for this platform. Proceed?"))
                        GUI.RegenerateBspForPlatform(Object);
                    return;
            }
        }

        base.SetCheckState(args, command);
    }

    /// <summary>
    /// Asks XSCT for the BSP scopes of this platform only.
    /// </summary>
    private ISelectableXilinxBSPScope[] GetBspScopes()
    {
        return GUI.XsctInstance.GetPlatformBspScopes(Object, false);
    }

    public class BrowseObjectImpl : BrowseObjectHost<XilinxVitisProject, ExternalProjectImages.ExternalProjectImageIndex, ParsedTarget, ProjectViewFactory, ParsedPlatform>.BrowseObjectBase<VitisPlatformItem>
    {
        /// <summary>
        /// The three properties below read from the platform and return null while no platform is
        /// attached.
        /// </summary>
        public string Name
        {
            get { return Object?.Name; }
        }

        public string PlatformFile
        {
            get { return Object?.PlatformFile; }
        }

        public string DeviceType
        {
            get { return Object?.DeviceType; }
        }

        public BrowseObjectImpl(VitisPlatformItem item)
            : base(item)
        {
        }
    }
}

/// <summary>
/// Node for one CPU domain group, labelled with its CPU name or "???" when the name is null; its
/// children are the group's domains.
/// </summary>
internal class CpuItem : BackendItemNode<DomainGroup>
{
    public CpuItem(XilinxVitisProject project, DomainGroup group)
        : base(project, group, true)
    {
        DefaultImageIndex = ExternalProjectImages.ExternalProjectImageIndex.Chip;
    }

    protected override void SetLabel(DomainGroup group)
    {
        DisplayName = group.CPUName ?? "???";
    }

    protected override BrowseObjectHost<XilinxVitisProject, ExternalProjectImages.ExternalProjectImageIndex, ParsedTarget, ProjectViewFactory, DomainGroup>.BrowseObject CreateBrowseObject()
    {
        return new BrowseObjectImpl(this).Annotate(Label, "CPU");
    }

    protected override IEnumerable<IIdentifiable> GetChildNodes(DomainGroup group)
    {
        // Returns an array copy of the group's domain list as it is at the time of the call.
        return group.Domains.ToArray();
    }

    public class BrowseObjectImpl : BrowseObjectHost<XilinxVitisProject, ExternalProjectImages.ExternalProjectImageIndex, ParsedTarget, ProjectViewFactory, DomainGroup>.BrowseObjectBase<CpuItem>
    {
        /// <summary>
        /// Shows the CPU name in the property grid, or null when no group is attached.
        /// </summary>
        public string Name
        {
            get { return Object?.CPUName; }
        }

        public BrowseObjectImpl(CpuItem item)
            : base(item)
        {
        }
    }
}
