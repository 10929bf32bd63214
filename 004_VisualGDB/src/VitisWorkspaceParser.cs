/*
 * Builds the project-tree nodes for a Vitis workspace: a root workspace node, one node per
 * platform and one per CPU domain group, each wrapping an item from a parsed workspace snapshot.
 * Children are built in LoadChildren. When ShowPlatformContentsOnRootLevel is set, the workspace
 * node lists systems, built-in apps and imported external apps directly under the root. Otherwise
 * each platform node lists only the ones that belong to it, so they appear in one place or the
 * other. Command handlers pass refresh, build, BSP editing and FPGA programming requests to
 * VitisProject, and any command they don't handle goes to the base class.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.Common_GUI.WPF.Embedded.Xilinx;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend;

/// <summary>
/// Root tree node for the whole workspace. Its icon is Xilinx and it is always expandable.
/// </summary>
internal class VitisWorkspaceNode : SnapshotNodeBase<ParsedVitisWorkspace>
{
    public VitisWorkspaceNode(VitisProject project, ParsedVitisWorkspace item) : base(project, item, true)
    {
        PathSettings = DefaultSettings.GetPathSettings(project.WorkspacePath);
        IsExpandable = true;
        Icon = TreeIcons.ImageIndex.Xilinx;
    }

    protected override void RefreshTitle(ParsedVitisWorkspace item)
    {
        // PathSettings is recomputed here as well as in the constructor, so it follows
        // Project.WorkspacePath each time the title is refreshed.
        PathSettings = DefaultSettings.GetPathSettings(Project.WorkspacePath);
        // The title comes from the workspace path, not the parsed item, for example ".../demo.ws"
        // gives "demo".
        Title = Path.GetFileNameWithoutExtension(Project.WorkspacePath);
    }

    protected override void ExecuteCommand(ICommandSource source, object command)
    {
        // Only CommandId values are handled here. Other command objects, and CommandId values not
        // listed, fall through to the base implementation.
        if (command is CommandId act)
        {
            switch (act)
            {
                case CommandId.Refresh:
                    // A refresh asks for both a rescan and a reload at once.
                    Project.RefreshWorkspace(VitisProject.RefreshFlags.Rescan | VitisProject.RefreshFlags.Reload);
                    return;
                case CommandId.EditBspSettings:
                    // The method group is passed rather than its result, so the scope lookup
                    // against the current Snapshot runs when EditBspSettings calls it.
                    Project.EditBspSettings(GetBspScopes);
                    return;
            }
        }
        base.ExecuteCommand(source, command);
    }

    protected override bool? CanExecuteCommand(object command)
    {
        if (command is CommandId act)
        {
            // These are the two commands that ExecuteCommand handles, so they are always enabled
            // on this node.
            if (act == CommandId.Refresh || act == CommandId.EditBspSettings)
                return true;
        }
        return base.CanExecuteCommand(command);
    }

    protected override BrowseObjectHost<VitisProject, TreeIcons.ImageIndex, ParsedVitisWorkspace.ParsedTarget, BuildSettings, ParsedVitisWorkspace>.AnnotatedBrowseObject CreateBrowseObject()
    {
        return new BrowseObjectImpl(this).Annotate(BrowseObjectTitle, "Vitis Workspace");
    }

    public class BrowseObjectImpl : BrowseObjectHost<VitisProject, TreeIcons.ImageIndex, ParsedVitisWorkspace.ParsedTarget, BuildSettings, ParsedVitisWorkspace>.BrowseObjectBase<VitisWorkspaceNode>
    {
        [Category("Project Properties"), DisplayName("Full Path"), Description("Selects the full path for the project or solution file.")]
        public string FullPath => Object?.FullPath;

        public BrowseObjectImpl(VitisWorkspaceNode xilinxWorkspaceItem) : base(xilinxWorkspaceItem) { }
    }

    /// <summary>
    /// Platforms always come first. The systems, built-in apps and external apps are added here
    /// only in root-level mode, and platform nodes add them otherwise.
    /// </summary>
    protected override IEnumerable<ProjectItem> LoadChildren(ParsedVitisWorkspace item)
    {
        var result = new List<ProjectItem>();

        foreach (var platform in item.Platforms)
            result.Add(platform);

        if (item.ShowPlatformContentsOnRootLevel)
        {
            // Systems are keyed by name, with a null name stored as "". Each entry is removed when
            // an app group claims it, so the entries left afterwards are systems with no apps.
            var remainingSystems = item.Systems.ToOverridingDictionary(s => s.Name ?? "");

            // Apps are grouped by the name of their system. Apps whose System is null form one
            // group whose key is null.
            var appGroups = from app in item.Apps group app by app.System;

            foreach (var g in appGroups)
            {
                var sys = remainingSystems.GetOrDefault(g.Key ?? "");
                remainingSystems.Remove(g.Key ?? "");
                // Apps are sorted by lowercased name, with null names sorted as "". For example,
                // apps A(sys1) and B(null) with systems sys1 and sys2 give sys1 with [A], then
                // "???" with [B] whose Item is looked up under "", then sys2 with no apps (added
                // below).
                result.Add(new ParsedSystemItem { Item = sys, Name = g.Key ?? "???", Apps = g.OrderBy(a => a.Name?.ToLower() ?? "").ToArray() });
            }

            foreach (var p in remainingSystems)
                result.Add(new ParsedSystemItem { Item = p.Value, Name = p.Key, Apps = new ParsedVitisWorkspace.ParsedApp[0] });

            // Collects the BuiltInApp of every domain in every platform. Null DomainGroups are
            // tolerated through EnsureNotNull, and null apps are dropped.
            var specialApps = item.Platforms.SelectMany(p => p.DomainGroups.EnsureNotNull().SelectMany(d => d.Domains).Select(d => d.BuiltInApp)).WhereNotNullArray();

            if (specialApps.Length > 0)
                result.Add(new SystemAppsSource(specialApps, null));

            // At root level every external application is listed, whatever its platform. Platform
            // nodes filter them by PlatformName instead.
            foreach (var ext in Project.Settings.ProjectModeSettings.ExternalApplications)
                result.Add(new ImportedApp(Project.Tools.VitisHelper, ext));
        }

        return result;
    }

    /// <summary>
    /// BSP scopes for the whole workspace, taken from the current snapshot.
    /// </summary>
    private ISelectableXilinxBSPScope[] GetBspScopes()
    {
        return Project.XsctEngine.GetWorkspaceBspScopes(Snapshot);
    }
}

/// <summary>
/// Tree node for one platform. Its title is the platform name without its extension.
/// </summary>
internal class VitisPlatformNode : SnapshotNodeBase<ParsedVitisWorkspace.ParsedPlatform>
{
    public VitisPlatformNode(VitisProject project, ParsedVitisWorkspace.ParsedPlatform item) : base(project, item, true)
    {
        Icon = TreeIcons.ImageIndex.GreenChip;
    }

    protected override void RefreshTitle(ParsedVitisWorkspace.ParsedPlatform item)
    {
        Title = Path.GetFileNameWithoutExtension(item.Name);
    }

    protected override BrowseObjectHost<VitisProject, TreeIcons.ImageIndex, ParsedVitisWorkspace.ParsedTarget, BuildSettings, ParsedVitisWorkspace.ParsedPlatform>.AnnotatedBrowseObject CreateBrowseObject()
    {
        return new BrowseObjectImpl(this).Annotate(BrowseObjectTitle, "Vitis Platform");
    }

    public class BrowseObjectImpl : BrowseObjectHost<VitisProject, TreeIcons.ImageIndex, ParsedVitisWorkspace.ParsedTarget, BuildSettings, ParsedVitisWorkspace.ParsedPlatform>.BrowseObjectBase<VitisPlatformNode>
    {
        [ReadOnly(true), DisplayName("Name"), Description("Shows the platform name in the workspace.")]
        public string Name => Object?.Name;

        [ReadOnly(true), DisplayName("Platform File"), Description("Shows the platform file corresponding to this platform.")]
        public string PlatformFile => Object?.PlatformFile;

        [ReadOnly(true), DisplayName("Device Type"), Description("Shows the device type corresponding to this platform.")]
        public string DeviceType => Object?.DeviceType;

        public BrowseObjectImpl(VitisPlatformNode item) : base(item) { }
    }

    protected override IEnumerable<ProjectItem> LoadChildren(ParsedVitisWorkspace.ParsedPlatform item)
    {
        List<ProjectItem> result = new List<ProjectItem>();

        // Domain groups (shown as CPU nodes) always come first, in both display modes.
        result.AddRange(item.DomainGroups);

        var containingWorkspace = item.ContainingWorkspace;

        // Systems and apps are listed here only when the workspace is not showing them at root
        // level. A platform with no containing workspace shows only its domain groups.
        if (containingWorkspace != null && !containingWorkspace.ShowPlatformContentsOnRootLevel)
        {
            // Only systems whose platform lookup returns this platform are kept. Systems that
            // resolve to no platform are not shown under any platform node.
            var remainingSystems = containingWorkspace.Systems.Where(s => containingWorkspace.TryLookupPlatformForSystem(s) == item).ToOverridingDictionary(s => s.Name ?? "");

            var appGroups = from app in containingWorkspace.Apps group app by app.System;

            foreach (var g in appGroups)
            {
                var sys = remainingSystems.GetOrDefault(g.Key ?? "");

                // Unlike the root-level code, an app group whose system is not in this platform's
                // set is skipped, not shown as a "???" entry.
                if (sys != null)
                {
                    remainingSystems.Remove(g.Key ?? "");
                    var platform = containingWorkspace.TryLookupPlatformForSystem(sys);
                    if (platform == null || platform == item)
                        result.Add(new ParsedSystemItem { Item = sys, Name = g.Key ?? "???", Apps = g.OrderBy(a => a.Name?.ToLower() ?? "").ToArray() });
                }
            }

            foreach (var p in remainingSystems)
                result.Add(new ParsedSystemItem { Item = p.Value, Name = p.Key, Apps = new ParsedVitisWorkspace.ParsedApp[0] });


            // Built-in apps are taken from this platform's domains only.
            var specialApps = item.DomainGroups.EnsureNotNull().SelectMany(d => d.Domains).Select(d => d.BuiltInApp).WhereNotNullArray();

            if(specialApps.Length > 0)
                result.Add(new SystemAppsSource(specialApps, null));

            foreach(var ext in Project.Settings.ProjectModeSettings.ExternalApplications)
            {
                // An external application appears only under the platform whose name equals its
                // PlatformName.
                if(ext.PlatformName == item.Name)
                    result.Add(new ImportedApp(Project.Tools.VitisHelper, ext));
            }
        }

        return result;
    }

    /// <summary>
    /// Selects the platform context menu for this node.
    /// </summary>
    public override object Kind => CommandId.PlatformContextMenu;

    protected override bool? CanExecuteCommand(object command)
    {
        if (command is CommandId act)
        {
            switch (act)
            {
                case CommandId.RegeneratePlatformWithoutGUI:
                case CommandId.RegeneratePlatformWithGUI:
                case CommandId.RegeneratePlatformWithOutOfDateBSPsOnly:
                case CommandId.EditBspSettings:
                case CommandId.RegenerateAllDomains:
                    // These commands are enabled unless the Vitis version reports itself as a
                    // pre-release. When VitisVersion is null, null != true evaluates to true, so
                    // they stay enabled.
                    return AppHost.Toolchain2.VitisVersion?.IsPreRelease != true;
                case CommandId.ProgramFpga:
                    return true;
            }
        }
        return base.CanExecuteCommand(command);
    }

    protected override void ExecuteCommand(ICommandSource source, object command)
    {
        if (command is CommandId act)
        {
            switch (act)
            {
                case CommandId.RegeneratePlatformWithoutGUI:
                case CommandId.RegeneratePlatformWithGUI:
                    // Both variants queue a PlatformRequest by name. RegenerateWithGUI is true
                    // only for the WithGUI command.
                    Project.QueueBuild(new BuildRequest.PlatformRequest() { PlatformName = Snapshot.Name, RegenerateWithGUI = act == CommandId.RegeneratePlatformWithGUI }, false, true);
                    return;
                case CommandId.RegeneratePlatformWithOutOfDateBSPsOnly:
                    // Same request with the GUI flag left unset, queued with the second QueueBuild
                    // argument set to true.
                    Project.QueueBuild(new BuildRequest.PlatformRequest() { PlatformName = Snapshot.Name }, true, true);
                    return;
                case CommandId.ProgramFpga:
                    Project.ProgramFpgaForPlatform(Snapshot);
                    return;
                case CommandId.EditBspSettings:
                    Project.EditBspSettings(GetBspScopes);
                    return;
                case CommandId.RegenerateAllDomains:
                    // If the prompt is declined, nothing is regenerated.
                    if (Dialogs2.AskYesNo("This will overwrite any changes to drivers, libraries or Makefiles in the BSPs generated for this platform. Proceed?"))
                        Project.RegenerateAllDomains(Snapshot);
                    return;
            }
        }
        base.ExecuteCommand(source, command);
    }

    private ISelectableXilinxBSPScope[] GetBspScopes()
    {
        // Platform-level BSP scopes for this snapshot, requested with false as the flag argument.
        return Project.XsctEngine.GetPlatformBspScopes(Snapshot, false);
    }
}

/// <summary>
/// Tree node for one CPU's domain group. Its children are that group's domains.
/// </summary>
internal class CpuNode : SnapshotNodeBase<ParsedVitisWorkspace.DomainGroup>
{
    public CpuNode(VitisProject project, ParsedVitisWorkspace.DomainGroup item) : base(project, item, true)
    {
        Icon = TreeIcons.ImageIndex.Chip;
    }

    protected override void RefreshTitle(ParsedVitisWorkspace.DomainGroup item)
    {
        // "???" is shown when the CPU name is null.
        Title = item.CPUName ?? "???";
    }

    protected override BrowseObjectHost<VitisProject, TreeIcons.ImageIndex, ParsedVitisWorkspace.ParsedTarget, BuildSettings, ParsedVitisWorkspace.DomainGroup>.AnnotatedBrowseObject CreateBrowseObject()
    {
        return new BrowseObjectImpl(this).Annotate(BrowseObjectTitle, "CPU");
    }

    public class BrowseObjectImpl : BrowseObjectHost<VitisProject, TreeIcons.ImageIndex, ParsedVitisWorkspace.ParsedTarget, BuildSettings, ParsedVitisWorkspace.DomainGroup>.BrowseObjectBase<CpuNode>
    {
        [ReadOnly(true), DisplayName("Name"), Description("Shows the CPU name.")]
        public string Name => Object?.CPUName;

        public BrowseObjectImpl(CpuNode item) : base(item) { }
    }

    protected override IEnumerable<ProjectItem> LoadChildren(ParsedVitisWorkspace.DomainGroup item)
    {
        // The domains are copied into an array, so later changes to item.Domains don't affect the
        // returned children.
        return item.Domains.ToArray();
    }
}
