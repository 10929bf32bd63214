/*
 * Defines the solution-tree nodes for Vitis workspace items: apps and libraries from the parsed
 * workspace, special apps shown under a "System Apps" folder, and imported external apps. Each
 * node wraps one item in mItem and passes build, startup selection, debugging and BSP editing to
 * its owning VitisProject in mParent. CanExecuteCommand decides whether each command is enabled,
 * and ExecuteCommand runs it; both hand any command they don't handle to the base class.
 * FillSettings fills a LaunchSettingsEditorData by resolving the XSA file, CPU names and
 * first-stage boot loader, and turns backslashes in paths into forward slashes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB.Common_GUI.WPF.Embedded.Xilinx;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend;
using static VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace;
using static TreeImages;

/// <summary>
/// Node for a regular Vitis app or library. The IsLibrary flag chooses the icon, the browse label
/// and which commands are allowed.
/// </summary>
class XilinxApp : TargetItemBase<ParsedVitisWorkspace.ParsedApp>, INodeIdentity
{
    public XilinxApp(VitisProject parent, ParsedVitisWorkspace.ParsedApp app) : base(parent, app, true)
    {
        // The icon is chosen once, in the constructor, from the flag of the item passed in.
        mImage = app.IsLibrary ? ImageIndex.StaticLibrary : ImageIndex.Application;
    }

    protected override bool MatchesKind(ParsedVitisWorkspace.ParsedApp item)
    {
        // Compares only the IsLibrary flag, so an app and a library never count as the same kind,
        // whatever else they share.
        return mItem.IsLibrary == item.IsLibrary;
    }

    public ParsedVitisWorkspace.ParsedApp App => mItem;

    protected override BrowseObjectHost<VitisProject, ImageIndex, ParsedVitisWorkspace.ParsedTarget, BuildSettings, ParsedVitisWorkspace.ParsedApp>.BrowseObject CreateBrowseObject()
    {
        return new BrowseObjectImpl(this).Annotate(mBrowseLabel, mItem.IsLibrary ? "Library" : "Application");
    }

    protected override void InitializeFromTarget(ParsedVitisWorkspace.ParsedApp app)
    {
        base.InitializeFromTarget(app);
    }

    protected override void AddChildren(List<PropertyPageEntry> ret)
    {
        base.AddChildren(ret);

        // Only applications get the actions control; libraries show just the base children. The
        // out value of TryCreateActionControl is discarded.
        if(!mItem.IsLibrary)
            ret.AddRange(mParent.ActionsHandler.TryCreateActionControl(this, null, out _));
    }

    public override object LinkerScript => CommandId.Default;

    protected override bool? CanExecuteCommand(object flag)
    {
        if (flag is CommandId)
        {
            switch ((CommandId)flag)
            {
                case CommandId.ConfigureBsp:
                case CommandId.Build:
                case CommandId.Rebuild:
                    // These commands are disabled while a toolchain operation is running. A null
                    // ActiveOperation counts as not running, so they are enabled.
                    return AppHost.Toolchain2.ActiveOperation?.IsRunning != true;

                case CommandId.ShowActionLog:
                    return true;

                case CommandId.SetAsStartup:
                case CommandId.EditActions:
                    // A library cannot be the startup item and has no actions to edit.
                    return !mItem.IsLibrary;
            }
        }
        else if (flag is BuildAction)
        {
            var action = (BuildAction)flag;
            if (action == BuildAction.StartDebugging || action == BuildAction.StartWithoutDebugging)
                return true;
        }

        // For an application, the Debug context-menu command returns null instead of calling the
        // base class. For a library the check fails and the base decides.
        if (flag is ContextMenuCommand && (ContextMenuCommand)flag == ContextMenuCommand.Debug && !mItem.IsLibrary)
            return null;

        return base.CanExecuteCommand(flag);
    }

    protected override void ExecuteCommand(ICommandSource source, object command)
    {
        if (command is CommandId)
        {
            switch ((CommandId)command)
            {
                case CommandId.Build:
                    // The request holds only this item. Build passes false as the second argument,
                    // and Rebuild below passes true.
                    mParent.QueueBuild(new BuildQueue.Request { Items = new ProjectItem[] { mItem } }, false, false);
                    return;

                case CommandId.Rebuild:
                    mParent.QueueBuild(new BuildQueue.Request { Items = new ProjectItem[] { mItem } }, true, false);
                    return;

                case CommandId.SetAsStartup:
                    mParent.SetStartupApp(this);
                    return;

                case CommandId.ConfigureBsp:
                    {
                        // Resolves the BSP domain in four steps: the app's platform, then the
                        // system named by mItem.System, then the app's mapping in that system's
                        // active configuration, then the domain with the mapped name across all
                        // domain groups. If any step finds nothing, an exception naming the app is
                        // thrown. For example, an app mapped to domain "d0" gets the first domain
                        // named "d0" in any group.
                        var workspace = mItem.ContainingWorkspace;
                        var platform = workspace?.TryLookupPlatformForApp(mItem);
                        if (platform == null)
                            throw new Exception("Failed to locate the platform for " + mItem.Name);

                        // A null workspace gives a null platform and throws above, so workspace is
                        // non-null here.
                        var system = workspace.Systems.FirstOrDefault(x => x.Name == mItem.System) ?? throw new Exception("Failed to locate the system for " + mItem.Name);
                        var mapping = system.ActiveConfiguration?.AppMappings.FirstOrDefault(x => x.AppName == mItem.Name);
                        if (mapping == null)
                            throw new Exception("Failed to locate app mapping for " + mItem.Name);

                        var domain = platform.DomainGroups.SelectMany(x => x.Domains).FirstOrDefault(x => x.Name == mapping.DomainName);
                        if (domain == null)
                            throw new Exception("Failed to locate the domain for " + mItem.Name);

                        // A factory is passed rather than a built list. It yields one
                        // non-selectable scope for the resolved domain.
                        mParent.EditBspSettings(() => new ISelectableXilinxBSPScope[] { new XilinxBSPConfigurationContext(mParent.XsctEngine, domain.MakeDescriptor(), false) });
                        return;
                    }

                case CommandId.EditActions:
                    mParent.ActionsHandler.EditActions(this);
                    return;

                case CommandId.ShowActionLog:
                    mParent.ActionsHandler.ShowLog(mItem.Name);
                    return;
            }
        }
        else if (command is BuildAction)
        {
            var action = (BuildAction)command;
            if (action == BuildAction.StartDebugging || action == BuildAction.StartWithoutDebugging)
            {
                // The second argument is true only for StartWithoutDebugging.
                mParent.DebugStartupApp(this, action == BuildAction.StartWithoutDebugging);
                return;
            }
        }

        base.ExecuteCommand(source, command);
    }

    public string GetToolchain(ParsedVitisWorkspace vitisWorkspace)
    {
        return vitisWorkspace.LookupToolchainForApp(mItem);
    }

    protected override void FillSettings(ParsedVitisWorkspace workspace, ref LaunchSettingsEditorData ret)
    {
        base.FillSettings(workspace, ref ret);
        // Finds the external platform whose PlatformFile equals the app's Platform and falls back
        // to the first one. With no external platforms, platform stays null and no XSA is set.
        var platform = workspace.ExternalPlatforms.FirstOrDefault(x => x.PlatformFile == mItem.Platform);
        if(platform == null)
            platform = workspace.ExternalPlatforms.FirstOrDefault();

        // Uses only the first hardware configuration. GetFullPath resolves a relative path against
        // the process's current directory, and then backslashes are replaced, so "C:\ws\hw.xsa"
        // becomes "C:/ws/hw.xsa".
        var xsa = platform?.HardwareConfigurations?.FirstOrDefault()?.XSAFile;
        if(xsa != null)
            ret.XSAFile = System.IO.Path.GetFullPath(xsa).Replace('\\', '/');

        // When CPUInstance is null, ProjectCPUName keeps the value set by base.FillSettings.
        if (mItem.CPUInstance != null)
            ret.ProjectCPUName = DebuggableCPUName;

        // Falls back to the first platform when the app has no platform of its own. If the
        // workspace has no platforms at all, no boot loader is set.
        var domain = (workspace.TryLookupPlatformForApp(mItem) ?? workspace.Platforms.FirstOrDefault())?.FSBLDomain;
        if (domain != null)
        {
            var fsbl = domain?.BuiltInApp;
            if(fsbl?.FullPath != null)
            {
                // The boot loader file and the target CPU are set together, only when the boot
                // loader domain's built-in app has a path.
                ret.FirstStageBootloaderELFFile = fsbl.FullPath.Replace('\\', '/');
                ret.TargetCPUName = TranslateCPUInstanceToDebuggableCPUName(domain.CPUName);
            }
        }
    }

    public string DebuggableCPUName => mItem.DebuggableCPUName;

    DefaultSettings INodeIdentity.Id => mDBReference;

    /// <summary>
    /// Properties shown in the property browser. Each is read through Object?, so a missing object
    /// yields null values.
    /// </summary>
    public class BrowseObjectImpl: BrowseObjectHost<VitisProject, ImageIndex, ParsedVitisWorkspace.ParsedTarget, BuildSettings, ParsedVitisWorkspace.ParsedApp>.BrowseObjectBase<XilinxApp>
    {
        public string Name => Object?.Name;

        public string Location => Object?.BaseDirectory;

        public string TargetProcessor => Object?.CPUInstance;

        public string DebuggableTarget => Object?.DebuggableCPUName;

        public BrowseObjectImpl(XilinxApp item) : base(item)
        {
        }
    }
}

/// <summary>
/// Node for a special app, shown under the System Apps folder. It supports only startup selection
/// and debugging, and all other commands go to the base class.
/// </summary>
class XilinxSpecialApp : TargetItemBase<ParsedVitisWorkspace.SpecialApp>, INodeIdentity
{
    public XilinxSpecialApp(VitisProject parent, ParsedVitisWorkspace.SpecialApp app) : base(parent, app, true)
    {
        mImage = ImageIndex.Console;
    }

    public string GetToolchain(ParsedVitisWorkspace vitisWorkspace)
    {
        // Every link is null-conditional, so a missing item, domain or BSP gives a null toolchain.
        return mItem?.ContainingDomain?.BSP?.ToolchainTarget;
    }

    protected override BrowseObjectHost<VitisProject, ImageIndex, ParsedVitisWorkspace.ParsedTarget, BuildSettings, ParsedVitisWorkspace.SpecialApp>.BrowseObject CreateBrowseObject()
    {
        return new BrowseObjectImpl(this).Annotate(mBrowseLabel, "Special Application");
    }

    public override object LinkerScript => CommandId.Default;

    protected override bool? CanExecuteCommand(object flag)
    {
        if (flag is CommandId)
        {
            // SetAsStartup is enabled without any condition here.
            if ((CommandId)flag == CommandId.SetAsStartup)
                return true;
        }
        else if (flag is BuildAction)
        {
            var action = (BuildAction)flag;
            // Unlike XilinxApp, starting a debug session is disabled while a toolchain operation
            // is running.
            if (action == BuildAction.StartDebugging || action == BuildAction.StartWithoutDebugging)
                return AppHost.Toolchain2.ActiveOperation?.IsRunning != true;
        }
        return base.CanExecuteCommand(flag);
    }

    protected override void ExecuteCommand(ICommandSource source, object command)
    {
        if (command is CommandId)
        {
            if ((CommandId)command == CommandId.SetAsStartup)
            {
                mParent.SetStartupApp(this);
                return;
            }
        }
        else if (command is BuildAction)
        {
            var action = (BuildAction)command;
            if (action == BuildAction.StartDebugging || action == BuildAction.StartWithoutDebugging)
            {
                mParent.DebugStartupApp(this, action == BuildAction.StartWithoutDebugging);
                return;
            }
        }
        base.ExecuteCommand(source, command);
    }

    protected override void FillSettings(ParsedVitisWorkspace workspace, ref LaunchSettingsEditorData ret)
    {
        base.FillSettings(workspace, ref ret);
        // The boot loader is cleared to an empty string. The XSA comes from the containing
        // platform, with slashes converted but not made absolute.
        ret.FirstStageBootloaderELFFile = "";
        ret.XSAFile = mItem.ContainingDomain?.ContainingPlatform?.XSAFile?.Replace('\\', '/');
        // The domain CPU name may be null here, and it is passed to the translation as it is.
        ret.ProjectCPUName = TranslateCPUInstanceToDebuggableCPUName(mItem.ContainingDomain?.CPUName);
    }

    public string DebuggableCPUName => null;
    DefaultSettings INodeIdentity.Id => mDBReference;
    
    public class BrowseObjectImpl : BrowseObjectHost<VitisProject, ImageIndex, ParsedVitisWorkspace.ParsedTarget, BuildSettings, ParsedVitisWorkspace.SpecialApp>.BrowseObjectBase<XilinxSpecialApp>
    {
        public string Name => Object?.Name;

        public string Location => Object?.BaseDirectory;

        public BrowseObjectImpl(XilinxSpecialApp item) : base(item)
        {
        }
    }
}

/// <summary>
/// Folder node named "System Apps" whose children are the special apps of the source. Its identity
/// comes from the source's UniqueID.
/// </summary>
class XilinxAppGroup : FolderNodeBase<SystemAppsSource, VitisProject, ImageIndex, ParsedVitisWorkspace.ParsedTarget>
{
    public XilinxAppGroup(VitisProject parent, SystemAppsSource groupValue, BuildSettings groupingMethod) : base(parent, "System Apps", ImageIndex.Folder_Filter_Closed, ImageIndex.Folder_Filter_Open, groupingMethod, groupValue, false)
    {
        mDBReference = new DefaultSettings(groupValue.UniqueID);
    }

    protected override string GetName(SystemAppsSource flag)
    {
        // The name is fixed and does not depend on the source passed in.
        return "System Apps";
    }

    protected override IEnumerable<ProjectItem> GetChildren(SystemAppsSource flag)
    {
        return flag.SpecialApps;
    }
}

/// <summary>
/// Node for an app imported from outside the workspace. Its checkbox is used to remove it from the
/// project.
/// </summary>
class ExternalApp : TargetItemBase<ImportedApp>, IImportable, INodeIdentity
{
    public ExternalApp(VitisProject parent, ImportedApp app) : base(parent, app, false)
    {
        mImage = ImageIndex.Console;
    }

    protected override BrowseObjectHost<VitisProject, ImageIndex, ParsedVitisWorkspace.ParsedTarget, BuildSettings, ImportedApp>.BrowseObject CreateBrowseObject()
    {
        return new BrowseObjectImpl(this).Annotate(mBrowseLabel, "Imported Application");
    }

    protected override IEnumerable<ProjectItem> GetChildItems(ImportedApp flag)
    {
        // Imported apps have no child nodes.
        return new ProjectItem[0];
    }

    /// <summary>
    /// Translates the CPU name stored with the imported app each time it is read.
    /// </summary>
    public string DebuggableCPUName => TranslateCPUInstanceToDebuggableCPUName(mItem.App.CPUName);

    public override object LinkerScript => CommandId.Default;

    protected override bool? CanExecuteCommand(object flag)
    {
        if (flag is CommandId)
        {
            if ((CommandId)flag == CommandId.SetAsStartup)
                return true;
        }
        else if (flag is BuildAction)
        {
            var action = (BuildAction)flag;
            if (action == BuildAction.StartDebugging || action == BuildAction.StartWithoutDebugging)
                return AppHost.Toolchain2.ActiveOperation?.IsRunning != true;
        }
        return base.CanExecuteCommand(flag);
    }

    protected override void ExecuteCommand(ICommandSource source, object command)
    {
        if (command is CommandId)
        {
            if ((CommandId)command == CommandId.SetAsStartup)
            {
                mParent.SetStartupApp(this);
                return;
            }
        }
        else if (command is BuildAction)
        {
            var action = (BuildAction)command;
            if (action == BuildAction.StartDebugging || action == BuildAction.StartWithoutDebugging)
            {
                mParent.DebugStartupApp(this, action == BuildAction.StartWithoutDebugging);
                return;
            }
        }
        base.ExecuteCommand(source, command);
    }

    public string GetToolchain(ParsedVitisWorkspace vitisWorkspace)
    {
        return mItem.App.ToolchainTarget;
    }

    /// <summary>
    /// Does not call base.FillSettings, so only the fields assigned below are filled here.
    /// </summary>
    protected override void FillSettings(ParsedVitisWorkspace workspace, ref LaunchSettingsEditorData ret)
    {
        // Looks the platform up by name and falls back to the first one. With no platforms,
        // platform is null and no XSA or boot loader path is set.
        var platform = workspace.Platforms.FirstOrDefault(x => x.Name == mItem.App.PlatformName);
        if (platform == null)
            platform = workspace.Platforms.FirstOrDefault();

        // Unlike XilinxApp, this uses the platform's own XSAFile rather than a hardware
        // configuration.
        if(platform?.XSAFile != null)
            ret.XSAFile = Path.GetFullPath(platform.XSAFile).Replace('\\', '/');

        ret.ProjectCPUName = DebuggableCPUName;
        // The launch target is the imported file, made absolute against the current directory. Its
        // backslashes are not replaced.
        ret.ExecutableToLaunch = Path.GetFullPath(mItem.FullPath);

        // The boot loader comes from the same platform chosen above, including the fallback to the
        // first platform.
        var domain = platform?.FSBLDomain;
        if (domain != null)
        {
            var fsbl = domain?.BuiltInApp;
            if (fsbl?.FullPath != null)
            {
                ret.FirstStageBootloaderELFFile = fsbl.FullPath.Replace('\\', '/');
                ret.TargetCPUName = TranslateCPUInstanceToDebuggableCPUName(domain.CPUName);
            }
        }

    }

    /// <summary>
    /// The node always reports itself as checked.
    /// </summary>
    public override ItemState CheckState => ItemState.Checked;

    public override void SetChecked(bool isChecked)
    {
        // The isChecked value is ignored, so any change to the checkbox removes the imported app
        // from the project.
        mParent.RemoveExternalApp(mItem.App);
    }

    DefaultSettings INodeIdentity.Id => mDBReference;

    /// <summary>
    /// Reads the wrapped item through _Item with no null checks. Every property except FullPath
    /// needs mItem.App to be set.
    /// </summary>
    private class BrowseObjectImpl : BrowseObjectHost<VitisProject, ImageIndex, ParsedVitisWorkspace.ParsedTarget, BuildSettings, ImportedApp>.BrowseObjectBase<ExternalApp>
    {
        public string RelativePath => _Item.mItem.App.RelativePath;

        public string FullPath => _Item.mItem.FullPath;

        public string PlatformName => _Item.mItem.App.PlatformName;

        public string CPUName => _Item.mItem.App.CPUName;

        public string ToolchainTarget => _Item.mItem.App.ToolchainTarget;

        public BrowseObjectImpl(ExternalApp item):base(item)
        {
        }
    }
}
