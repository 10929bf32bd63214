/*
 * Tree nodes for a Vitis workspace view: a domain node, a system project node, and a shared base
 * for target nodes. Each node wraps a parsed backend object, takes its label and unique key from
 * it, lists child nodes, and exposes a browse object whose properties read that object. Command
 * state is reported by GetCheckState and commands run in SetCheckState; both switch on
 * ProjectTreeCommand and pass any other command to the base class. Target nodes also fill a
 * dictionary of build and debug variables from the target's paths, the hardware file's folder and
 * the bitstream setting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB.Backend.Subsystems;
using VisualGDB.ExternalProjectSubsystems;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend;
using VisualGDB.Common_GUI.WPF.Embedded.Xilinx;
using MeldeTia.Tools;
using static VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace;
using static ExternalProjectImages;

/// <summary>
/// Node for one domain; its children are one BSP header folder per processor directory, followed by
/// the BSP libraries of every processor directory.
/// </summary>
internal class DomainItem : BackendItemNode<Domain>, IExplorerNode, ISubsystemGroupItem, AnalysisResult, ICommandHandler
{
    public DomainItem(XilinxVitisProject gui, Domain item) : base(gui, item, true)
    {
        DefaultImageIndex = ExternalProjectImageIndex.Package;
    }

    protected override void SetLabel(Domain item)
    {
        // A domain without a name is shown as "???" rather than left blank.
        DisplayName = item.Name ?? "???";
    }

    protected override BrowseObjectHost<XilinxVitisProject, ExternalProjectImageIndex, ParsedTarget, ProjectViewFactory, Domain>.BrowseObject CreateBrowseObject()
    {
        // The browse object carries the node label and the kind text "Domain".
        return new BrowseObjectImpl(this).
            Annotate(Label, "Domain");
    }

    protected override IEnumerable<IIdentifiable> GetChildNodes(Domain item)
    {
        var bsp = item.BSP;
        // Libraries from all processor directories are flattened into one array; if the BSP or its
        // processor directory list is null, arr stays null.
        var arr = bsp?.ProcessorDirectories?.SelectMany(d => d.Libraries)?.ToArray();

        var result = new List<IIdentifiable>();
        // A processor directory gets a header folder node only when its include directory has a
        // full path.
        foreach (var proc in (item?.BSP?.ProcessorDirectories).EnsureNotNull())
            if (proc.IncludeDirectory?.FullPath != null)
                result.Add(CreateItem(Object, null, proc.IncludeDirectory, new ChildReferenceContext(ChildReferenceContext.FileType.Header, this), ExternalProjectImageIndex.File_Header, "BSP Headers"));

        // Header folders come first, then libraries; with no libraries an empty array keeps Concat
        // working.
        return result.Concat(arr ?? new BSPLibrary[0]);
    }

    public override object ItemKind => ProjectTreeCommand.Domain;

    public string Subtitle => null;

    protected override Nullable<bool> GetCheckState(object commandId)
    {
        if (commandId is ProjectTreeCommand cmd)
        {
            switch (cmd)
            {
                case ProjectTreeCommand.EditBSP:
                    // Editing the BSP is enabled whatever the BSP or session state.
                    return true;
                case ProjectTreeCommand.SelectBSP:
                case ProjectTreeCommand.RegenerateBsp:
                    // Needs a BSP and a session that is not busy; "!= true" also enables the
                    // commands when there is no active session.
                    return Object?.BSP != null && AppHost.ActionRunner.ActiveSession?.IsBusy != true;
            }
        }
        return base.GetCheckState(commandId);
    }

    protected override void SetCheckState(ICommandSource b, object a)
    {
        if (a is ProjectTreeCommand cmd)
        {
            switch (cmd)
            {
                case ProjectTreeCommand.EditBSP:
                    // Passes the containing platform's name (null if there is none) together with
                    // this domain.
                    GUI.ImportExternalApp(null, Object.ContainingPlatform?.Name, Object);
                    return;
                case ProjectTreeCommand.SelectBSP:
                    // The lambda builds a single BSP scope from this domain's descriptor and the
                    // project's XSCT instance only when ConfigureBsp calls it.
                    GUI.ConfigureBsp(() => new ISelectableXilinxBSPScope[] { new XilinxBSPConfigurationContext(GUI.XsctInstance, Object.MakeDescriptor(), false) });
                    return;
                case ProjectTreeCommand.RegenerateBsp:
                    GUI.RegenerateBsp(Object);
                    return;
            }
        }

        // Commands not handled above fall through to the base handler.
        base.SetCheckState(b, a);
    }

    public class BrowseObjectImpl : BrowseObjectHost<XilinxVitisProject, ExternalProjectImageIndex, ParsedTarget, ProjectViewFactory, Domain>.BrowseObjectBase<DomainItem>
    {
        public string Name => Object?.Name;

        public string OperatingSystem => Object?.OS;

        public string Type => Object?.Type;

        public string Architecture => Object?.Architecture;

        [FormattingException("BSP Directory", null)]
        public string BSPDirectory => Object?.BSP?.Root;

        public string CompilerName => Object?.BSP?.CompilerExeName;

        public string ProcessorName => Object?.BSP?.Processor;

        public BrowseObjectImpl(DomainItem item) : base(item)
        {
        }
    }
}

/// <summary>
/// Node for a system project; it is the default item and its children are the system's apps.
/// </summary>
internal class SystemProjectItem : BackendItemNode<SystemNode>
{
    public SystemProjectItem(XilinxVitisProject gui, SystemNode item) : base(gui, item, true)
    {
        DefaultImageIndex = ExternalProjectImageIndex.Module;
        IsDefaultItem = true;
    }

    protected override void SetLabel(SystemNode item)
    {
        // A missing system name is shown as "???".
        DisplayName = item.SystemName ?? "???";

        var projectFile = item.ParsedSystem?.ProjectFile;
        // When the parsed system has a project file, that file path is the unique key; otherwise
        // the system's UniqueID is used.
        if (projectFile != null)
            UniqueKey = new BrowseSettings(projectFile, projectFile, false);
        else
            UniqueKey = new BrowseSettings(item.UniqueID);
    }

    protected override BrowseObjectHost<XilinxVitisProject, ExternalProjectImageIndex, ParsedTarget, ProjectViewFactory, SystemNode>.BrowseObject CreateBrowseObject()
    {
        return new BrowseObjectImpl(this).
            Annotate(Label, "System Project");
    }

    protected override IEnumerable<IIdentifiable> GetChildNodes(SystemNode item)
    {
        return item.Apps;
    }

    public override object ItemKind => ProjectTreeCommand.SystemProject;

    protected override Nullable<bool> GetCheckState(object commandId)
    {
        if (commandId is ProjectTreeCommand cmd)
        {
            switch (cmd)
            {
                case ProjectTreeCommand.BuildSystem:
                case ProjectTreeCommand.RebuildSystem:
                case ProjectTreeCommand.CleanSystem:
                    // All three build commands are enabled whenever no busy session exists.
                    return AppHost.ActionRunner.ActiveSession?.IsBusy != true;
            }
        }
        return base.GetCheckState(commandId);
    }

    protected override void SetCheckState(ICommandSource b, object a)
    {
        if (a is ProjectTreeCommand cmd)
        {
            switch (cmd)
            {
                case ProjectTreeCommand.BuildSystem:
                    // Build, rebuild and clean all queue the same one-item list naming this
                    // system; they differ only in the IsLocked flag and the two boolean arguments.
                    GUI.QueueBuildRequest(new ProjectEntry.ListEntry { Items = new[] { Object.SystemName } }, false, false);
                    return;
                case ProjectTreeCommand.RebuildSystem:
                    GUI.QueueBuildRequest(new ProjectEntry.ListEntry { Items = new[] { Object.SystemName }, IsLocked = true }, false, true);
                    return;
                case ProjectTreeCommand.CleanSystem:
                    GUI.QueueBuildRequest(new ProjectEntry.ListEntry { Items = new[] { Object.SystemName } }, true, true);
                    return;
            }
        }

        base.SetCheckState(b, a);
    }

    public class BrowseObjectImpl : BrowseObjectHost<XilinxVitisProject, ExternalProjectImageIndex, ParsedTarget, ProjectViewFactory, SystemNode>.BrowseObjectBase<SystemProjectItem>
    {
        public string Name => Object?.SystemName;

        public string FullPath => Object?.ParsedSystem?.ProjectFile;

        /// <summary>
        /// Finds this system's entry in the Vitis build settings by system name. With create set, a
        /// missing entry is appended and returned; without it, null is returned. If there is no
        /// system name or the build settings are not Vitis settings, create yields a new object
        /// that is not stored in the settings.
        /// </summary>
        private XilinxVitisBuildSubsystemSettings.SystemProjectSettings ProvideSubsystemSettings(bool create = false)
        {
            string systemName = Object?.ParsedSystem?.Name;
            if (systemName != null)
            {
                if (_Item.GUI.ProjectSettings?.Build is XilinxVitisBuildSubsystemSettings settings)
                {
                    var result = settings.SystemProjects?.FirstOrDefault(s => s.SystemName == systemName);
                    if (result == null && create)
                    {
                        var existing = settings.SystemProjects.EnsureNotNull();
                        result = new XilinxVitisBuildSubsystemSettings.SystemProjectSettings { SystemName = systemName };
                        // The settings array is replaced by a copy with the new entry at the end.
                        settings.SystemProjects = existing.AppendSlow(result).ToArray();
                    }
                    return result;
                }
            }

            if (!create)
                return null;
            return new XilinxVitisBuildSubsystemSettings.SystemProjectSettings();
        }

        public string PlatformFile
        {
            // A stored override wins; otherwise the platform file from the parsed system is shown.
            get => ProvideSubsystemSettings(false)?.PlatformFileOverride ?? Object?.ParsedSystem?.PlatformFile;
            set
            {
                // Setting the value to the parsed platform file clears the override, e.g.
                // assigning the parsed "hw.xsa" stores null so later reads follow the parsed file
                // again.
                if (value == Object?.ParsedSystem?.PlatformFile)
                    value = null;
                ProvideSubsystemSettings(true).PlatformFileOverride = value.NullIfEmpty();
                // Settings are saved on every assignment.
                _Item.GUI.SaveSettings();
            }
        }

        [FormattingException("BIF file path", null)]
        public string BIFFile
        {
            get => ProvideSubsystemSettings(false)?.BIFFile;
            set
            {
                // Unlike PlatformFile, the BIF path has no parsed fallback; it is only what the
                // settings hold.
                ProvideSubsystemSettings(true).BIFFile = value.NullIfEmpty();
                _Item.GUI.SaveSettings();
            }
        }

        public BrowseObjectImpl(SystemProjectItem item) : base(item)
        {
        }
    }
}

internal abstract partial class TargetItemBase<TargetType> : BackendItemNode<TargetType>,
    IExplorerNode, ISubsystemGroupItem, AnalysisResult, ICommandHandler, ITargetHolder<ParsedTarget> where TargetType : ParsedTarget
{
    /// <summary>
    /// The files and CPUs that a target's build and debug variables name (CollectBuildProperties):
    /// the target's executable, the hardware (platform) file, the CPU it is debugged on, and the
    /// boot loader with its CPU.
    /// </summary>
    public struct BuildPaths
    {
        public string ExecutableFile;
        public string HardwareFile;
        public string DebugCPUName;
        public string FSBLFile;
        public string FSBLCPUName;
    }

    /// <summary>
    /// Whether the target takes part in the workspace's builds (SetAutoGenerate).
    /// </summary>
    public bool RefreshAllItems { get; private set; }

    public void SetAutoGenerate(bool v)
    {
        RefreshAllItems = v;
    }

    /// <summary>
    /// A target without a linker script gives the default LinkerScriptInfo.
    /// </summary>
    public LinkerScriptInfo LinkerScript => ((ParsedTarget)Object)?.LinkerScript == null ? default(LinkerScriptInfo) : new LinkerScriptInfo(((ParsedTarget)Object)?.LinkerScript, null);

    public string UniqueId => ((ParsedTarget)Object)?.UniqueID;

    /// <summary>
    /// The target's name as the tree shows it (the app list and the startup app are matched by it).
    /// </summary>
    public string Title => Label;

    /// <summary>
    /// The startup app is shown in bold.
    /// </summary>
    public void Select(bool selected)
    {
        IsBold = selected;
    }

    /// <summary>
    /// The ELF file that the target builds (its FullPath), under the target's name.
    /// </summary>
    public BuildArtifact MainBinary => new BuildArtifact { Title = Title, Path = ((ParsedTarget)Object)?.FullPath };

    /// <summary>
    /// The same wrapped object, exposed as ParsedTarget for ITargetHolder.
    /// </summary>
    public ParsedTarget Value2 => Object;

    public TargetItemBase(XilinxVitisProject gui, TargetType item, bool RefreshChildren = true) : base(gui, item, RefreshChildren)
    {
        DefaultImageIndex = ExternalProjectImageIndex.Archive;
    }

    protected override void SetLabel(TargetType item)
    {
        DisplayName = item.Name ?? "???";

        // Same key rule as system projects: the full path when known, else the UniqueID.
        if (item.FullPath == null)
            UniqueKey = new BrowseSettings(item.UniqueID);
        else
            UniqueKey = new BrowseSettings(item.FullPath, item.FullPath, false);
    }

    private static void AddEntry(Dictionary<string, string> dict, string name, string value)
    {
        // Null becomes "" so each written key has a string value; an existing key is overwritten.
        dict[name] = value ?? "";
    }

    public void CollectBuildProperties(ParsedVitisWorkspace systemProject, Dictionary<string, string> dict)
    {
        // All paths start null and CollectPaths fills them; the base version sets only
        // ExecutableFile, so the other four variables are written as "" unless an override sets
        // them.
        var paths = default(BuildPaths);
        CollectPaths(systemProject, ref paths);

        AddEntry(dict, "SelectedVitisAppPath", paths.ExecutableFile);
        AddEntry(dict, "ActiveVitisPlatformFile", paths.HardwareFile);
        AddEntry(dict, "ApplicationCPUName", paths.DebugCPUName);
        AddEntry(dict, "BootloaderCPUName", paths.FSBLCPUName);
        AddEntry(dict, "VitisFSBLPath", paths.FSBLFile);

        // The PS init script is looked up only when the hardware file exists; otherwise the
        // PSUInitializationScript key is not added at all, unlike the other variables.
        if (!string.IsNullOrEmpty(paths.HardwareFile) && File.Exists(paths.HardwareFile))
        {
            // Takes the first file in the hardware file's folder that matches the rules' PS init
            // mask.
            string psInitFile = Directory.GetFiles(Path.GetDirectoryName(paths.HardwareFile), XilinxRules.Instance.PSInitFileMask).FirstOrDefault();
            if (psInitFile == null)
            {
                Diagnostics2.Log.Warning("Could not find any PS init files in " + Path.GetDirectoryName(paths.HardwareFile));
                // If no file matches, a warning is logged and the variable is set to "".
                psInitFile = "";
            }
            AddEntry(dict, "PSUInitializationScript", psInitFile);
        }

        string bitstreamFile = GUI.Settings.BitstreamFile;
        // An explicit bitstream setting wins; otherwise a .bit file next to the hardware file is
        // used if it exists, e.g. C:/hw/design.xsa gives C:/hw/design.bit.
        if (string.IsNullOrEmpty(bitstreamFile) && !string.IsNullOrEmpty(paths.HardwareFile))
        {
            string candidate = Path.ChangeExtension(paths.HardwareFile, ".bit");
            if (File.Exists(candidate))
                bitstreamFile = candidate;
        }

        // The chosen bitstream path is resolved against the project before being stored.
        GUI.ResolveProjectRelativePath(ref bitstreamFile);
        AddEntry(dict, "FPGABitstreamFile", bitstreamFile ?? "");
    }

    protected virtual void CollectPaths(ParsedVitisWorkspace systemProject, ref BuildPaths paths)
    {
        // Backslashes become forward slashes, e.g. C:\ws\app\Debug\app.elf becomes
        // C:/ws/app/Debug/app.elf.
        paths.ExecutableFile = ((ParsedTarget)Object)?.FullPath?.Replace('\\', '/');
    }

    private IIdentifiable CreateFolderReference(FolderInfo folder, FolderSnapshot snapshot, IChildResolver resolver, ExternalProjectImageIndex imageIndex, string name = null)
    {
        return CreateItem(Object, folder, snapshot, resolver, imageIndex, name);
    }

    protected override IEnumerable<IIdentifiable> GetChildNodes(TargetType item)
    {
        // Resource directories whose TargetName equals this target's name become child folder
        // nodes.
        var rawReferences = GUI.ProjectMode.ResourceDirectories.EnsureNotNull()
            .Where(r => r.TargetName == Object.Name)
            .Select(r => new ChildFolderNode(GUI, r, Object) { CollapsedIcon = ExternalProjectImageIndex.File_Generic })
            .ToArray();

        // Each resource folder node is refreshed before the child list is returned.
        foreach (var r in rawReferences)
            GUI.RefreshNode<XilinxVitisProject, ExternalProjectImageIndex, ParsedTarget>(r, true);

        // Three fixed folders (sources, headers, linker scripts) come before the resource folders,
        // and null entries are dropped. For targets that are not ParsedApp the linker script
        // snapshot is null.
        return new IIdentifiable[]
        {
            CreateFolderReference(null, Object.SourceFiles, new ChildReferenceContext(ChildReferenceContext.FileType.Source, this), ExternalProjectImageIndex.File_CPP, "Source Files"),
            CreateFolderReference(null, Object.HeaderFiles, new ChildReferenceContext(ChildReferenceContext.FileType.Header, this), ExternalProjectImageIndex.File_Header, "Header Files"),
            CreateFolderReference(null, (Object as ParsedApp)?.AllLinkerScripts, new ChildReferenceContext(ChildReferenceContext.FileType.Script, this), ExternalProjectImageIndex.File_Generic, "Linker Scripts"),
        }.Concat(rawReferences).WhereNotNull();
    }
}
