/*
 * Shows one parsed Vitis platform as a tree node whose children always start with the platform's
 * domain groups. Application content is added only when the containing workspace is known and does
 * not show platform contents on its root level. That content is app groups for the systems that
 * map to this platform, a snapshot of the domains' built-in apps, and the external applications
 * named for this platform. QueryFlag enables the platform commands, and SetFlag routes each one to
 * the backend context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.Common_GUI.WPF.Embedded.Xilinx;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend;

class PlatformNode : BackendItemBase<ParsedVitisWorkspace.ParsedPlatform>
{
    public PlatformNode(BackendContext settings, ParsedVitisWorkspace.ParsedPlatform obj) : base(settings, obj, true)
    {
        IconIndex = ImageCatalog.ImageIndex.GreenChip;
    }

    protected override void UpdateFromPlatform(ParsedVitisWorkspace.ParsedPlatform obj)
    {
        // Only the file name without its extension is shown, so a Name of "hw/board.xpfm" is
        // labelled "board".
        DisplayName = Path.GetFileNameWithoutExtension(obj.Name);
    }

    public class BrowseObjectImpl : BrowseObjectBase<PlatformNode>
    {
        public string Name => Object?.Name;
        public string PlatformFile => Object?.PlatformFile;
        public string DeviceType => Object?.DeviceType;

        public BrowseObjectImpl(PlatformNode item) : base(item)
        {
        }
    }

    protected override BrowseObject CreateBrowseObject()
    {
        return new BrowseObjectImpl(this).Annotate(ObjectPropertyName, "Vitis Platform");
    }

    protected override IEnumerable<ChildNode> LoadChildren(ParsedVitisWorkspace.ParsedPlatform obj)
    {
        var items = new List<ChildNode>();
        items.AddRange(obj.DomainGroups);
        var vitisWorkspace = obj.ContainingWorkspace;
        if (vitisWorkspace != null && !vitisWorkspace.ShowPlatformContentsOnRootLevel)
        {
            // Only systems whose platform lookup returns this platform are included, keyed by
            // name, with a null name mapped to the empty string.
            var unclaimedSystems = vitisWorkspace.Systems.Where(a => vitisWorkspace.TryLookupPlatformForSystem(a) == obj).ToOverridingDictionary(s => s.Name ?? "");

            //We may have synthetic systems generated only for containers, such as FreeRTOS. Also, there might be no system context specified at all.
            foreach (var g in vitisWorkspace.Apps.GroupBy(a => a.System))
            {
                var systemName = g.Key ?? "";
                // A group whose system is not in the dictionary is skipped. That covers systems
                // claimed by another platform and apps whose system matches no parsed system.
                var sys = unclaimedSystems.GetOrDefault(systemName);
                if (sys == null)
                    continue;

                // Removing the matched system leaves only systems without apps for the loop that
                // adds empty groups.
                unclaimedSystems.Remove(systemName);

                var  claimingPlatform = vitisWorkspace.TryLookupPlatformForSystem(sys);
                if (claimingPlatform != null && claimingPlatform != obj)
                    continue;

                // Apps are sorted by lowercased name, so ordering ignores case and apps with a
                // null name sort first. Apps whose System is null get the label "???".
                items.Add(new AppGroup { system = sys, systemPath = g.Key ?? "???", apps = g.OrderBy(a => a.Name?.ToLower() ?? "").ToArray() });
            }

            // Systems claimed by this platform but with no apps still appear, as groups with an
            // empty app list.
            foreach (var s in unclaimedSystems)
                items.Add(new AppGroup { system = s.Value, systemPath = s.Key, apps = new ParsedVitisWorkspace.ParsedApp[0] });
            // Collects the BuiltInApp of every domain in every domain group and drops nulls. The
            // snapshot node is added only when at least one remains.
            var specialApps = obj.DomainGroups.EnsureNotNull().Select(g => g.Domains.Select(d => d.BuiltInApp)).SelectMany(a => a).WhereNotNullArray();
            if (specialApps.Length != 0)
                items.Add(new SnapshotNode(specialApps, null));

            foreach (var e in Settings.XilinxSettings.ProjectModeSettings.ExternalApplications)
                if(e.PlatformName == obj.Name)
                    items.Add(new ExternalAppNode(((ProjectContext)Settings).Workspace.Directory, e));
        }

        return items;
    }

    public override object CommandSet => ViewItemKind.ShowInfo;

    protected override bool? QueryFlag(object id)
    {
        if (id is ViewItemKind mc)
        {
            switch (mc)
            {
                case ViewItemKind.OpenPlatform:
                case ViewItemKind.OpenSystem:
                case ViewItemKind.RebuildSystem:
                case ViewItemKind.SelectBsp:
                case ViewItemKind.RegenerateBsp:
                    // These commands are disabled while a build is running. If BuildOutput is
                    // null, the comparison is null != true, so they stay enabled.
                    return AppServices.Instance.BuildOutput?.IsBuildInProgress != true;

                case ViewItemKind.SelectPlatform:
                    // Platform selection stays available even during a build.
                    return true;
            }
        }

        return base.QueryFlag(id);
    }

    protected override void SetFlag(ChangeContext btn, object id)
    {
        if (id is ViewItemKind mc)
        {
            switch (mc)
            {
                case ViewItemKind.OpenPlatform:
                case ViewItemKind.OpenSystem:
                    // OpenPlatform and OpenSystem send the same request, except that
                    // FromChildProjectMenu is true only for OpenSystem. RebuildSystem differs by
                    // passing true as the second argument.
                    Settings.OpenVxtWithSubMenu(new AppOptions.OpenRequest { PlatformName = Object.Name, FromChildProjectMenu = mc == ViewItemKind.OpenSystem }, false, true);
                    return;
                case ViewItemKind.RebuildSystem:
                    Settings.OpenVxtWithSubMenu(new AppOptions.OpenRequest { PlatformName = Object.Name }, true, true);
                    return;
                case ViewItemKind.SelectPlatform:
                    Settings.SelectPlatform(Object);
                    return;
                case ViewItemKind.SelectBsp:
                    // The method is passed as a delegate, so the scope list is produced whenever
                    // the scope manager invokes it.
                    Settings.OpenScopeManager(GetSelectableScopes);
                    return;
                case ViewItemKind.RegenerateBsp:
                    // Drivers and BSPs are regenerated only if the user confirms. Declining does
                    // nothing.
                    if (ConfirmDialog.Confirm("This will overwrite any changes to drivers, libraries or Makefiles in the BSPs generated for this platform. Proceed?"))
                        Settings.UpdateDriversAndBSPs(Object);
                    return;
            }
        }

        base.SetFlag(btn, id);
    }

    private ISelectableXilinxBSPScope[] GetSelectableScopes() => Settings.BspScopes.GetMapModeSelectableScopes(Object, false);
}
