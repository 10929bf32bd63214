/*
 * Shows the parsed Vitis workspace as the root tree node, initially expanded. Its label and
 * directory come from the project context's Xilinx workspace path. Its children are always the
 * workspace's platforms. When platform contents are shown on the root level, it also adds app
 * groups for every system, a snapshot of built-in apps across all platforms, and every external
 * application. RefreshAll and SelectBsp are always enabled here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using MeldeTia.Tools;
using VisualGDB;
using VisualGDB.Common_GUI.WPF.Embedded.Xilinx;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend;

class WorkspaceNode : BackendItemBase<ParsedVitisWorkspace>
{
    public WorkspaceNode(BackendContext settings, ParsedVitisWorkspace obj) : base(settings, obj, true)
    {
        // The directory is set at construction and again on each update, so the node has a
        // location before its first update.
        WorkspaceDirectory = NodeLocation.FromPath(((ProjectContext)settings).XilinxWorkspace);
        IsExpanded = true;
        IconIndex = ImageCatalog.ImageIndex.Xilinx;
    }

    protected override void UpdateFromWorkspace(ParsedVitisWorkspace obj)
    {
        WorkspaceDirectory = NodeLocation.FromPath(((ProjectContext)Settings).XilinxWorkspace);
        // The extension is stripped from the workspace path, so a folder named "my.ws" is labelled
        // "my".
        DisplayName = Path.GetFileNameWithoutExtension(((ProjectContext)Settings).XilinxWorkspace);
    }

    protected override void SetFlag(ChangeContext btn, object id) 
    {
        if (id is ViewItemKind mc)
        {
            switch (mc)
            {
                case ViewItemKind.RefreshAll:
                    // One call requests both the XSA and the BSP build by combining the two
                    // operation flags.
                    Settings.BuildAll(BackendContext.BuildOperation.BuildXSA | BackendContext.BuildOperation.BuildBSP);
                    return;
                case ViewItemKind.SelectBsp:
                    Settings.OpenScopeManager(GetSelectableScopes);
                    return;
            }
        }

        base.SetFlag(btn, id);
    }

    protected override bool? QueryFlag(object id)
    {
        if(id is ViewItemKind mc)
        {
            switch (mc)
            {
                case ViewItemKind.RefreshAll:
                case ViewItemKind.SelectBsp:
                    // Unlike the platform node's commands, these two stay enabled even while a
                    // build is in progress.
                    return true;
            }
        }

        return base.QueryFlag(id);
    }

    public class BrowseObjectImpl : BrowseObjectBase<WorkspaceNode>
    {
        public string FullPath => Object?.FullPath;

        public BrowseObjectImpl(WorkspaceNode xilinxWorkspaceItem) : base(xilinxWorkspaceItem)
        {
        }
    }

    protected override BrowseObject CreateBrowseObject()
    {
        return new BrowseObjectImpl(this).Annotate(ObjectPropertyName, "Vitis Workspace");
    }

    protected override IEnumerable<ChildNode> LoadChildren(ParsedVitisWorkspace obj)
    {
        var items = new List<ChildNode>();

        foreach (var p in obj.Platforms)
            items.Add(p);

        if (obj.ShowPlatformContentsOnRootLevel)
        {
            // Unlike the platform node, this includes every system, whichever platform it maps to.
            var unclaimedSystems = obj.Systems.ToOverridingDictionary(s => s.Name ?? "");

            //We may have synthetic systems generated only for containers, such as FreeRTOS. Also, there might be no system context specified at all.
            foreach (var g in obj.Apps.GroupBy(a => a.System))
            {
                var systemName = g.Key ?? "";
                // A group whose system is not found is still added, with a null system, instead of
                // being skipped.
                var sys = unclaimedSystems.GetOrDefault(systemName);
                unclaimedSystems.Remove(systemName);

                // Apps whose System is null get the label "???". Apps are sorted by lowercased
                // name, with null names first.
                items.Add(new AppGroup { system = sys, systemPath = g.Key ?? "???", apps = g.OrderBy(a => a.Name?.ToLower() ?? "").ToArray() });
            }

            // Systems that no app references are listed as groups with an empty app list.
            foreach (var s in unclaimedSystems)
                items.Add(new AppGroup { system = s.Value, systemPath = s.Key, apps = new ParsedVitisWorkspace.ParsedApp[0] });

            // Built-in apps are gathered from the domains of every platform, with nulls dropped.
            // The snapshot node is added only when at least one exists.
            var specialApps = obj.Platforms.SelectMany(p => p.DomainGroups.EnsureNotNull().Select(g => g.Domains.Select(d => d.BuiltInApp)).SelectMany(a => a)).WhereNotNullArray();
            if (specialApps.Length != 0)
                items.Add(new SnapshotNode(specialApps, null));

            // Every external application is listed here, with no filtering by platform name.
            foreach (var e in Settings.XilinxSettings.ProjectModeSettings.ExternalApplications)
                items.Add(new ExternalAppNode(((ProjectContext)Settings).Workspace.Directory, e));
        }

        return items;
    }

    /// <summary>
    /// BSP scopes are requested for the whole workspace, not through the platform node's map-mode
    /// lookup.
    /// </summary>
    private ISelectableXilinxBSPScope[] GetSelectableScopes() => Settings.BspScopes.GetSelectableScopes(Object);
}
