/*
 * Tree nodes and a folder group that present workspace applications in an explorer: ordinary
 * parsed apps and libraries, special apps attached to a domain, and imported applications, plus a
 * fixed "System Apps" folder. Each node answers QueryCommandState to enable or disable commands.
 * ExecuteCommand carries out the commands it recognises and passes every other action to the base
 * class. ReadSelectedAppPath fills a settings set passed by reference with the XSA file, CPU name
 * and FSBL details, resolved from the workspace's platforms and domains. Paths written there use
 * forward slashes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB.Common_GUI.WPF.Embedded.Xilinx;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend;
using static VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace;

/// <summary>
/// Wraps a ParsedApp whose IsLibrary flag drives the image, the browse annotation, the child source
/// groups and which commands are enabled.
/// </summary>
class ApplicationNode : ProjectNodeBase<ParsedApp>, ITreeItemWithStaticCallback
{
    public ApplicationNode(ProjectContext b, ParsedApp a) : base(b, a, true) { imageIndex = a.IsLibrary ? ExternalProjectImages.ExternalProjectImageIndex.Library : ExternalProjectImages.ExternalProjectImageIndex.GeneralApp; }
    /// <summary>
    /// Two apps count as the same kind only when both are libraries or both are not.
    /// </summary>
    protected override bool MatchesLibraryKind(ParsedApp app) { return item.IsLibrary == app.IsLibrary; }

    public ParsedApp App => item; 
    protected override BrowseNodeBase<ProjectContext, ExternalProjectImages.ExternalProjectImageIndex, ParsedTarget, ItemOptions, ParsedApp>.BrowseAnnotation CreateBrowseObject()
    {
        return new BrowseObjectImpl(this).Annotate(blueBoldFont, item.IsLibrary ? "Library" : "Application");
    }

    protected override void LoadTargetState(ParsedApp itemToUse) { base.LoadTargetState(itemToUse); }

    protected override void AddCommands(List<ITreeItem> result)
    {
        base.AddCommands(result);
        // Libraries get no source groups. For applications the out value from CreateSourceGroups
        // is discarded.
        if (!item.IsLibrary) result.AddRange(Workspace.Explorer.CreateSourceGroups(this, null, out _));
    }

    /// <summary>
    /// Custom property browser implementation
    /// </summary>
    public class BrowseObjectImpl : BrowseNodeBase<ProjectContext, ExternalProjectImages.ExternalProjectImageIndex, ParsedTarget, ItemOptions, ParsedApp>.BrowseObjectBase<ApplicationNode>
    {
        /// <summary>
        /// Each property yields null while the browse object has no wrapped object.
        /// </summary>
        public string Name => Object?.Name;
        public string Location => Object?.BaseDirectory;
        public string TargetProcessor => Object?.CPUInstance;
        public string DebuggableTarget => Object?.DebuggableCPUName;
        public BrowseObjectImpl(ApplicationNode item) : base(item) { }
    }

    public override object DefaultCommandId => ItemAction.Open;
    /// <summary>
    /// Returns true to enable a command, or null for Delete on a non-library. All other actions
    /// fall through to the base answer, including ItemAction values not listed in the switch.
    /// </summary>
    protected override bool? QueryCommandState(object action)
    {
        if (action is ItemAction a)
        {
            switch (a)
            {
                case ItemAction.Edit:
                case ItemAction.Build:
                // With no active build, ActiveBuild?.IsRunning is null and null != true is true,
                // so the command is enabled. It is disabled only while a build reports IsRunning.
                case ItemAction.Rebuild: return BuildStatus.Instance.ActiveBuild?.IsRunning != true;

                case ItemAction.SaveSystemToXsa: return true;
                case ItemAction.SetAsActive: 
                // SetAsActive and Deploy are offered only for non-library apps.
                case ItemAction.Deploy: return !item.IsLibrary;
            }
        }
        else if (action is ItemActionSpecialType t)
        {
            if (t == ItemActionSpecialType.CreateAppBuild || t == ItemActionSpecialType.CreateAppBuildAsim)
                return true;
        }
        else if (action is StandardCommand c)
        {
            // Returning null here bypasses the base answer for Delete. For libraries, Delete falls
            // through to the base class.
            if (c == StandardCommand.Delete && !item.IsLibrary)
                return null;
        }

        return base.QueryCommandState(action);
    }

    protected override void ExecuteCommand(ItemActionProvider sender, object action)
    {
        if (action is ItemAction a)
        {
            switch (a)
            {
                case ItemAction.Build:
                    Workspace.BuildItems(new BuildQueue.Request { Items = new IItemDescriptor[] { item } }, false, false);
                    return;

                case ItemAction.Rebuild:
                    // Identical to Build except that the second argument is true.
                    Workspace.BuildItems(new BuildQueue.Request { Items = new IItemDescriptor[] { item } }, true, false);
                    return;

                case ItemAction.SetAsActive:
                    Workspace.SetAsActiveApp(this);
                    return;

                // Edit walks a chain: the containing workspace, then the app's platform, then the
                // system whose name equals item.System, then that system's active-configuration
                // mapping for this app, then the first domain in any of the platform's domain
                // groups whose name matches the mapping. The chain ends in selecting a BSP
                // configuration context for that domain. Any missing link throws.
                case ItemAction.Edit:
                {
                    ParsedVitisWorkspace w = item.ContainingWorkspace; 
                    if (w != null)
                    {
                        ParsedPlatform pl = w.TryLookupPlatformForApp(item); 
                        if (pl != null)
                        {
                            ParsedSystem system = w.Systems.FirstOrDefault(s => s.Name == item.System) ?? throw new Exception("Failed to locate the system for " + item.Name);
                            // A null ActiveConfiguration makes the whole expression null, so it
                            // throws the same "app mapping" error as a missing mapping.
                            ParsedApplicationMapping mapping = system.ActiveConfiguration?.AppMappings.FirstOrDefault(s => s.AppName == item.Name) ?? throw new Exception("Failed to locate app mapping for " + item.Name);
                            Domain domain = pl.DomainGroups.SelectMany(p => p.Domains).FirstOrDefault(d => d.Name == mapping.DomainName);
                            if (domain != null)
                            {
                                Workspace.SelectItems(() => new ISelectableXilinxBSPScope[] { new XilinxBSPConfigurationContext(Workspace.root, domain.MakeDescriptor(), false) });
                                return;
                            }
                            throw new Exception("Failed to locate the domain for " + item.Name);
                        }
                    }
                    // Reached when either the workspace or the platform lookup is null, so both
                    // cases report the platform message.
                    throw new Exception("Failed to locate the platform for " + item.Name);
                }

                case ItemAction.Deploy:  
                    Workspace.Explorer.QueueCopyFilesToTarget(this); 
                    return;

                case ItemAction.SaveSystemToXsa: 
                    Workspace.Explorer.SaveSystemToXsa(item.Name);
                    return;
            }
        }
        else if (action is ItemActionSpecialType t)
            switch (t)
            {
                case ItemActionSpecialType.CreateAppBuild:
                case ItemActionSpecialType.CreateAppBuildAsim:
                    // Both special types start the same flow; the boolean is true only for
                    // CreateAppBuildAsim.
                    Workspace.BeginCreateAppBuildConfiguration(this, t == ItemActionSpecialType.CreateAppBuildAsim);
                    return;
            }
        
        // Everything not handled above reaches the base class, including Open, which is the
        // default command.
        base.ExecuteCommand(sender, action); 
    }

    public string LookupToolchain(ParsedVitisWorkspace a) => a.LookupToolchainForApp(item);

    /// <summary>
    /// Runs the base implementation first, then overrides only the fields it can resolve, so
    /// unresolved fields keep whatever the base set.
    /// </summary>
    protected override void ReadSelectedAppPath(ParsedVitisWorkspace w, ref ProjectNodeBase<ParsedApp>.AppSettingsSet p)
    {

        base.ReadSelectedAppPath(w, ref p);
        // Uses the external platform whose PlatformFile equals the app's Platform. If none
        // matches, it takes the workspace's first external platform.
        ParsedExternalPlatform xp = w.ExternalPlatforms.FirstOrDefault(a => a.PlatformFile == item.Platform) ?? w.ExternalPlatforms.FirstOrDefault();
        // Only the first hardware configuration is consulted. Example: a relative path
        // "hw\top.xsa" becomes an absolute path, and every backslash in it becomes a forward
        // slash.
        string xsaFile = xp?.HardwareConfigurations?.FirstOrDefault()?.XSAFile; if (xsaFile != null) p.xsaFile = Path.GetFullPath(xsaFile).Replace('\\', '/');

        // When CPUInstance is null, cpuName is left as the base set it.
        if (item.CPUInstance != null) p.cpuName = DebuggableCpuName;
        // Falls back to the workspace's first platform when none matches this app; if the
        // workspace has no platforms at all, no FSBL domain is used.
        Domain iPerifFSBL = (w.TryLookupPlatformForApp(item) ?? w.Platforms.FirstOrDefault())?.FSBLDomain;
        // The FSBL path and CPU name are set together, and only when the FSBL domain has a
        // built-in app with a full path.
        if (iPerifFSBL != null)
            if (iPerifFSBL?.BuiltInApp?.FullPath != null)
            {
                p.iPerifAppFSBL = iPerifFSBL.BuiltInApp.FullPath.Replace('\\', '/');
                // The domain's CPU name is converted to the debuggable form before it is stored.
                p.iPerifAppFSBLCPUName = ParsedVitisWorkspace.TranslateCPUInstanceToDebuggableCPUName(iPerifFSBL.CPUName);
            }
    }

    public string DebuggableCpuName => item.DebuggableCPUName;

    ProjectFileRef ITreeItemWithStaticCallback.stateID => stateID;
}

/// <summary>
/// Wraps a SpecialApp belonging to a domain. Unlike ApplicationNode, SetAsActive is always enabled
/// here, while the create-build commands are disabled during a running build.
/// </summary>
class SpecialApplicationNode : ProjectNodeBase<SpecialApp>, ITreeItemWithStaticCallback
{
    public SpecialApplicationNode(ProjectContext b, SpecialApp a) : base(b, a, true) { imageIndex = ExternalProjectImages.ExternalProjectImageIndex.Console; }

    /// <summary>
    /// Returns null if the domain, its BSP or the toolchain target is missing.
    /// </summary>
    public string LookupToolchain(ParsedVitisWorkspace a) => item?.ContainingDomain?.BSP?.ToolchainTarget;
    protected override BrowseNodeBase<ProjectContext, ExternalProjectImages.ExternalProjectImageIndex, ParsedTarget, ItemOptions, SpecialApp>.BrowseAnnotation CreateBrowseObject()
    {
        return new BrowseObjectImpl(this).Annotate(blueBoldFont, "Special Application");
    }

    public override object DefaultCommandId => ItemAction.Open;

    protected override bool? QueryCommandState(object action)
    {
        if (action is ItemAction a)
        {
            // Enabled unconditionally, without checking for a running build.
            if (a == ItemAction.SetAsActive)
                return true;
        }
        else if (action is ItemActionSpecialType t)
        {
            if (t == ItemActionSpecialType.CreateAppBuild || t == ItemActionSpecialType.CreateAppBuildAsim)
                return BuildStatus.Instance.ActiveBuild?.IsRunning != true;
        }
        return base.QueryCommandState(action);
    }

    protected override void ExecuteCommand(ItemActionProvider sender, object action)
    {
        if (action is ItemAction a)
        {
            if (a == ItemAction.SetAsActive)
            {
                Workspace.SetAsActiveApp(this);
                return;
            }
        }
        else if (action is ItemActionSpecialType t)
        {
            if (t == ItemActionSpecialType.CreateAppBuild || t == ItemActionSpecialType.CreateAppBuildAsim)
            {
                Workspace.BeginCreateAppBuildConfiguration(this, t == ItemActionSpecialType.CreateAppBuildAsim);
                return;
            }
        }

        base.ExecuteCommand(sender, action);
    }

    /// <summary>
    /// Values come from the containing domain and its platform rather than from workspace-wide
    /// lookups.
    /// </summary>
    protected override void ReadSelectedAppPath(ParsedVitisWorkspace w, ref ProjectNodeBase<SpecialApp>.AppSettingsSet p)
    {
        base.ReadSelectedAppPath(w, ref p);

        // Overwrites any FSBL path set by the base with an empty string.
        p.iPerifAppFSBL = ""; 
        // Unlike the other nodes, the XSA path is not made absolute; it is null when the domain or
        // platform is missing.
        p.xsaFile = item.ContainingDomain?.ContainingPlatform?.XSAFile?.Replace('\\', '/');
        p.cpuName = ParsedVitisWorkspace.TranslateCPUInstanceToDebuggableCPUName(item.ContainingDomain?.CPUName);
    }

    /// <summary>
    /// Always null, so callers get no debuggable CPU name from this node.
    /// </summary>
    public string DebuggableCpuName => null;

    ProjectFileRef ITreeItemWithStaticCallback.stateID => stateID;

    /// <summary>
    /// Custom property browser implementation
    /// </summary>
    public class BrowseObjectImpl : BrowseNodeBase<ProjectContext, ExternalProjectImages.ExternalProjectImageIndex, ParsedTarget, ItemOptions, SpecialApp>.BrowseObjectBase<SpecialApplicationNode>
    {
        public string Name => Object?.Name;
        public string Location => Object?.BaseDirectory;
        public BrowseObjectImpl(SpecialApplicationNode item) : base(item) { }
    }
}

/// <summary>
/// Folder with a fixed "System Apps" label. Its state ID comes from the group's UniqueID, and its
/// children are the group's Item collection as is.
/// </summary>
class SystemAppsFolder : WorkspaceBrowserGroup<SystemAppsGroup, ProjectContext, ExternalProjectImages.ExternalProjectImageIndex, ParsedTarget>
{
    public SystemAppsFolder(ProjectContext b, SystemAppsGroup a, ItemOptions c) : base(b, "System Apps", ExternalProjectImages.ExternalProjectImageIndex.Folder_Filter_Closed, ExternalProjectImages.ExternalProjectImageIndex.Folder_Filter_Open, c, a, false) { stateID = new ProjectFileRef(a.UniqueID); }
    protected override string GetLabel(SystemAppsGroup item) { return "System Apps"; }
    protected override IEnumerable<IItemDescriptor> GetChildren(SystemAppsGroup a) { return a.Item; }
}

class ImportedApplicationNode : ProjectNodeBase<ImportedApplication>, IProjectNode, ITreeItemWithStaticCallback
{
    /// <summary>
    /// The third base argument is false here, whereas the other two node types pass true.
    /// </summary>
    public ImportedApplicationNode(ProjectContext b, ImportedApplication a) : base(b, a, false) { imageIndex = ExternalProjectImages.ExternalProjectImageIndex.Console; }
    protected override BrowseNodeBase<ProjectContext, ExternalProjectImages.ExternalProjectImageIndex, ParsedTarget, ItemOptions, ImportedApplication>.BrowseAnnotation CreateBrowseObject() { return new ImportedApplicationBrowseObject(this).Annotate(blueBoldFont, "Imported Application"); }
    /// <summary>
    /// Always an empty array, so imported applications never show child items in the tree.
    /// </summary>
    protected override IEnumerable<IItemDescriptor> BuildChildItems(ImportedApplication importedApplication) { return new IItemDescriptor[0]; }
    /// <summary>
    /// Derived on each read from the imported item's CPU name; ReadSelectedAppPath also uses it.
    /// </summary>
    public string DebuggableCpuName => ParsedVitisWorkspace.TranslateCPUInstanceToDebuggableCPUName(item.Item.CPUName);
    public override object DefaultCommandId => ItemAction.Open;

    /// <summary>
    /// Same enablement rules as SpecialApplicationNode: SetAsActive always enabled, create-build
    /// commands blocked during a running build.
    /// </summary>
    protected override bool? QueryCommandState(object action)
    {
        if (action is ItemAction a)
        {
            if (a == ItemAction.SetAsActive)
                return true;
        }
        else if (action is ItemActionSpecialType t)
        {
            if (t == ItemActionSpecialType.CreateAppBuild || t == ItemActionSpecialType.CreateAppBuildAsim)
                return BuildStatus.Instance.ActiveBuild?.IsRunning != true;
        }
        return base.QueryCommandState(action);
    }

    protected override void ExecuteCommand(ItemActionProvider sender, object action)
    {
        if (action is ItemAction a)
        {
            if (a == ItemAction.SetAsActive)
            {
                Workspace.SetAsActiveApp(this);
                return;
            }
        }
        else if (action is ItemActionSpecialType t)
        {
            if (t == ItemActionSpecialType.CreateAppBuild || t == ItemActionSpecialType.CreateAppBuildAsim)
            {
                Workspace.BeginCreateAppBuildConfiguration(this, t == ItemActionSpecialType.CreateAppBuildAsim);
                return;
            }
        }
        
        base.ExecuteCommand(sender, action);
    }


    public string LookupToolchain(ParsedVitisWorkspace a) => item.Item.ToolchainTarget;

    /// <summary>
    /// Does not call the base implementation, so every field comes from the lookups below. The
    /// binary path is set here from the node's own full path, which the other nodes do not do.
    /// </summary>
    protected override void ReadSelectedAppPath(ParsedVitisWorkspace w, ref ProjectNodeBase<ImportedApplication>.AppSettingsSet a)
    {
        // Falls back to the first platform when the name does not match. With no platforms,
        // platform is null and no XSA or FSBL path is set.
        ParsedPlatform platform = w.Platforms.FirstOrDefault(p => p.Name == item.Item.PlatformName) ?? w.Platforms.FirstOrDefault();
        // When the platform or its XSAFile is null, xsaFile is left untouched.
        if (platform?.XSAFile != null) a.xsaFile = Path.GetFullPath(platform.XSAFile).Replace('\\', '/');
        a.cpuName = DebuggableCpuName;
        a.binaryFile = Path.GetFullPath(item.FullPath);
    
        // Uses the same platform resolved above, so the XSA file and the FSBL domain always come
        // from one platform.
        Domain iPerifFSBL = platform?.FSBLDomain;
        if (iPerifFSBL != null)
            if (iPerifFSBL?.BuiltInApp?.FullPath != null)
            {
                a.iPerifAppFSBL = iPerifFSBL.BuiltInApp.FullPath.Replace('\\', '/');
                a.iPerifAppFSBLCPUName = ParsedVitisWorkspace.TranslateCPUInstanceToDebuggableCPUName(iPerifFSBL.CPUName);
            }
    }

    public override ItemKind LaunchKind => ItemKind.Imported;
    /// <summary>
    /// Activation updates the workspace's conditional configurations for the wrapped imported item.
    /// </summary>
    public override void Activate(bool updateImmediately) { Workspace.UpdateConditionalConfigurations(item.Item); }

    ProjectFileRef ITreeItemWithStaticCallback.stateID => stateID;

    /// <summary>
    /// Custom property browser implementation
    /// </summary>
    private class ImportedApplicationBrowseObject : BrowseNodeBase<ProjectContext, ExternalProjectImages.ExternalProjectImageIndex, ParsedTarget, ItemOptions, ImportedApplication>.BrowseObjectBase<ImportedApplicationNode>
    {
        public ImportedApplicationBrowseObject(ImportedApplicationNode a) : base(a) { }
        public string RelativePath => _Item.item.Item.RelativePath;
        public string FullPath => _Item.item.FullPath;
        public string PlatformName => _Item.item.Item.PlatformName;
        public string CpuName => _Item.item.Item.CPUName;
        public string ToolchainTarget => _Item.item.Item.ToolchainTarget;

     }
 }
