/*
 * Exposes a host project model to Visual Studio as a project hierarchy, answering document lookup,
 * opening, saving, configuration and source-control queries by handing them to the host model, the
 * editors helper and the editable file manager. The constructor links the node and the host both
 * ways and subscribes to build, save and file-operation events only when the host implements the
 * matching interfaces. Build requests flow from the host through OnBuildRequested into the
 * solution build manager, and the request is parked in a field for the build code to take. File
 * operations ask source control first and return a disposable that sends the completion notice;
 * each directory is reported once. Paths become item ids through ParseCanonicalName, which creates
 * implicit items for unknown paths until the host starts unloading.
 */
using CppProjectEngine.Interfaces;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

using MeldeTia.Tools;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.ProjectSystems.BaseTypes;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

using ZalmeZa.Building;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.BuildLog;

using VisualGDB.VSPackage;

using Task = Microsoft.VisualStudio.Shell.Task;

/// <summary>
/// One object implements the hierarchy, persistence, source-control, build-request and
/// document-source interfaces, so Visual Studio and the host model work with a single instance; COM
/// visibility lets the shell query those interfaces on it.
/// </summary>
[ComVisible(true)]
class VirtualProjectNode : VirtualHierarchyBase, IVsProject2, IVsProject, IVsGetCfgProvider, IPersistFileFormat, Microsoft.VisualStudio.OLE.Interop.IPersist, IClangCodeSenseCompatibleProjectHost, IVirtualProjectHost, IBuildRequestSource, IVsSccProject2, IVsProject3, IProjectDocumentSource, IEditableFileOwner
{
    #region IServiceProvider implementation

    /// <summary>
    /// Item-context service provider handed out by GetItemContext; it answers every QueryService
    /// with E_FAIL and a null pointer.
    /// </summary>
    private class ProjectServiceProvider : Microsoft.VisualStudio.OLE.Interop.IServiceProvider
    {
        VirtualProjectNode _Owner;
        public ProjectServiceProvider(VirtualProjectNode owner)
        {
            _Owner = owner;
        }
        public int QueryService(ref Guid service, ref Guid riid, out IntPtr ppvObject)
        {
            ppvObject = IntPtr.Zero;
            return VSConstants.E_FAIL;
        }
    }
    #endregion

    /// <summary>
    /// Model behind this node; paths, the project GUID, remote file access, SCC data and dirty
    /// state all come from it.
    /// </summary>
    public readonly ProjectReference HostProject;
    /// <summary>
    /// The same instance is returned by GetCfgProvider and by the ConfigurationProvider hierarchy
    /// property, so both routes see one provider.
    /// </summary>
    public readonly ConfigProvider ConfigProvider;

    private ProjectServiceProvider _ServiceProvider;
    /// <summary>
    /// Set once the host reports that it is unloading; from then on ParseCanonicalName stops
    /// creating implicit items for unknown paths. Nothing in this class clears it again.
    /// </summary>
    private bool _SuppressImplicitItems;
    /// <summary>
    /// Build request passed from OnBuildRequested to the build code, which reads it with
    /// GetPendingBuildRequest or claims it with TakePendingBuildRequest.
    /// </summary>
    private BuildRequest _PendingBuildRequest;
    /// <summary>
    /// Created lazily by TryAddBuildTask and torn down in Close.
    /// </summary>
    TaskProvider _BuildLogTaskProvider;
    /// <summary>
    /// Shared by all instances; NotifyActiveConfigChanged forwards through it even when a different
    /// node created it.
    /// </summary>
    private static SolutionBuildListener _SolutionBuildListener;
    /// <summary>
    /// Advise cookie from AdviseUpdateSolutionEvents; zero means this node holds no subscription.
    /// The manager in the next field is the one it must be unadvised from.
    /// </summary>
    private uint _SolutionBuildEventsCookie;
    private IVsSolutionBuildManager _SolutionBuildEventsManager;
    /// <summary>
    /// Taken from the package in the constructor; the node registers itself there and unregisters
    /// in Close.
    /// </summary>
    private readonly EditableFileManager _EditableFileManager;
    private IVsSccManager2 _SccManager;
    /// <summary>
    /// Guards LoadSccInfo so RegisterSccProject succeeds at most once per node.
    /// </summary>
    private bool _SccProviderRegistered;
    /// <summary>
    /// File that IsDocumentInProject claims for this project while NavigateToDocument runs; default
    /// at all other times.
    /// </summary>
    private BasicFileInfo _MkDocument;
    /// <summary>
    /// Set by GetSccManager(true) so that a lookup that found no manager is not repeated.
    /// </summary>
    private bool _SccManagerQueried;

    #region IVsCfgProvider
    public int GetCfgProvider(out IVsCfgProvider ppCfgProvider)
    {
        ppCfgProvider = ConfigProvider;
        return VSConstants.S_OK;
    }
    #endregion

    /// <summary>
    /// Registers with the editable file manager, then links itself to the host model as host and
    /// document source. Build requests, save requests and SCC file-operation wrapping are hooked
    /// only where the model implements the matching interface. LoadSccInfo runs last because it
    /// reads SCC data through HostProject, which must already be set.
    /// </summary>
    public VirtualProjectNode(ProjectReference model, Guid projGuid, VisualGDBPackageCommon package)
        : base(model.GetSite(), model.GetConfigurationProvider(), projGuid, model.GetLanguageServiceGuid(), package)
    {
        _EditableFileManager = package.EditableFileManager;
        _EditableFileManager.RegisterProject(this, true);

        HostProject = model;
        model.RegisterHost(this);
        model.RegisterDocumentSource(this);
        // The configuration source reads ProjectSettings on each access instead of copying the
        // configurations now.
        ConfigProvider = new ConfigProvider(this, new ProjectConfigurationSource(this));
        _ServiceProvider = new ProjectServiceProvider(this);

        var buildableProject = model as IBuildableVirtualProject;
        if (buildableProject != null)
            buildableProject.AddBuildRequestHandler(new EventHandler<BuildRequest>(OnBuildRequested));

        var embeddableProject = model as IVirtualProjectPathLoader;
        if (embeddableProject != null)
            embeddableProject.AddSaveRequestedHandler(new EventHandler(OnSaveRequested));

        var sccProject = model as ISourceControlledProject;
        if (sccProject != null)
            sccProject.SetFileOperationHandler(new Func<OperationWithCustomAutosave, IDisposable>(AsyncWithCustomAutosave));

        LoadSccInfo();
    }

    /// <summary>
    /// The suppression flag is set right away, on whatever thread reports the change; a call from a
    /// thread other than the creating one is then posted again to the dispatcher captured at
    /// construction.
    /// </summary>
    public void OnHostStateChanged()
    {
        if (HostProject.GetState().IsUnloading)
            _SuppressImplicitItems = true;

        if (_DispatcherThreadID != System.Threading.Thread.CurrentThread.ManagedThreadId)
        {
            _Dispatcher.BeginInvoke(new Action(OnHostStateChanged));
            return;
        }
    }

    /// <summary>
    /// Wraps a host file operation in source-control queries. Each touched directory is reported
    /// first, then the query for the operation runs, and a refusal throws
    /// OperationCanceledException so the caller aborts. On approval the returned object sends the
    /// matching OnAfter notice when disposed, so the caller disposes it after doing the work. Null
    /// means there is nothing to report: no tracking service, no files, an unrecognised operation
    /// or a logged error.
    /// </summary>
    private IDisposable AsyncWithCustomAutosave(OperationWithCustomAutosave a)
    {
        try
        {
            var trackProjectDocuments = GetService<SVsTrackProjectDocuments, IVsTrackProjectDocuments2>();
            if (trackProjectDocuments == null)
                return null;
            if (a.Files == null || a.Files.Length == 0)
                return null;

            int count = a.Files.Length;
            foreach (string path in a.Files)
                ReportDirectoryToSCC(path, trackProjectDocuments);
            switch (a.Operation)
            {
                case FileOperation.Add:
                    {
                        VSQUERYADDFILERESULTS[] results = new VSQUERYADDFILERESULTS[1];
                        // results is the summary-result slot; a failing HRESULT or anything other
                        // than AddOK vetoes the add.
                        if (Microsoft.VisualStudio.ErrorHandler.Failed(trackProjectDocuments.OnQueryAddFiles(this, count, a.Files, new VSQUERYADDFILEFLAGS[count], results, null)) || results[0] != VSQUERYADDFILERESULTS.VSQUERYADDFILERESULTS_AddOK)
                            throw new OperationCanceledException("Source Control Logic does not allow adding this file");
                        return new ActionDisposable(() => trackProjectDocuments.OnAfterAddFiles(this, count, a.Files));
                    }
                case FileOperation.Rename:
                    {
                        int result;
                        // A zero result means source control refused the rename. Unless the user
                        // setting says to ignore such refusals, the user picks abort or continue,
                        // and ticking the box saves that setting so later refusals pass without
                        // asking.
                        if (Microsoft.VisualStudio.ErrorHandler.Failed(trackProjectDocuments.OnQueryRenameFile(this, a.OldFile(), a.NewFile, VSRENAMEFILEFLAGS.VSRENAMEFILEFLAGS_NoFlags, out result)) || result == 0)
                        {
                            if (!ExtensionHost.ServiceLocator.GetSettings().Common.Other.IgnoreSourceControlRenamingErrors)
                            {
                                bool ignoreFutureErrors = false;
                                if (!Dialogs2.ConfirmWithCheckBox("Visual Studio's Source Control logic rejected renaming of " + Path.GetFileName(a.OldFile()) + ". Do you want to proceed renaming it anyway?", "Ignore further source control errors", ref ignoreFutureErrors, CommonMessageBoxImageType.Warning))
                                    throw new OperationCanceledException("Source Control Logic does not allow renaming this file");
                                if (ignoreFutureErrors)
                                {
                                    ExtensionHost.ServiceLocator.GetSettings().Common.Other.IgnoreSourceControlRenamingErrors = true;
                                    ExtensionHost.ServiceLocator.GetSettings().Save();
                                }
                            }
                        }
                        // Returned even after a refusal the user overrode, so source control still
                        // hears about the finished rename.
                        return new ActionDisposable(() => trackProjectDocuments.OnAfterRenameFile(this, a.OldFile(), a.NewFile, VSRENAMEFILEFLAGS.VSRENAMEFILEFLAGS_NoFlags));
                    }
                case FileOperation.Remove:
                    {
                        VSQUERYREMOVEFILERESULTS[] results = new VSQUERYREMOVEFILERESULTS[1];
                        // Same veto rule as the add case, using the summary result of the remove
                        // query.
                        if (Microsoft.VisualStudio.ErrorHandler.Failed(trackProjectDocuments.OnQueryRemoveFiles(this, count, a.Files, new VSQUERYREMOVEFILEFLAGS[count], results, null)) || results[0] != VSQUERYREMOVEFILERESULTS.VSQUERYREMOVEFILERESULTS_RemoveOK)
                            throw new OperationCanceledException("Source Control Logic does not allow removing this file");
                        return new ActionDisposable(() => trackProjectDocuments.OnAfterRemoveFiles(this, count, a.Files, new VSREMOVEFILEFLAGS[count]));
                    }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is the veto signal and has to reach the caller; only other exceptions
            // are logged and turned into a null result.
            throw;
        }
        catch (Exception ex)
        {
            Diagnostics2.Log.Error(ex, "failed to request an SCC-related operation");
        }
        return null;
    }

    /// <summary>
    /// Directories already reported, compared without regard to case, so each directory is sent to
    /// source control once per node.
    /// </summary>
    HashSet<string> _ReportedDirectories = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
    /// <summary>
    /// Reports a file's normalized directory to source control through the query and after-add
    /// pair. The directory is recorded before the query, so a refused or failed report is not
    /// retried; two files in one folder cause one report, and a path with no normalizable directory
    /// is ignored. The tracking service is looked up here when the caller passes none.
    /// </summary>
    private void ReportDirectoryToSCC(string file, IVsTrackProjectDocuments2 trackProjectDocuments = null)
    {
        if (file == null)
            return;
        string dir = PathHelper.GetNormalizedDirectory(file);
        if (dir == null || _ReportedDirectories.Contains(dir))
            return;

        _ReportedDirectories.Add(dir);
        try
        {
            if (trackProjectDocuments == null)
                trackProjectDocuments = GetService<SVsTrackProjectDocuments, IVsTrackProjectDocuments2>();
            if (trackProjectDocuments != null)
            {
                var dirs = new[] { dir };
                VSQUERYADDDIRECTORYRESULTS[] results = new VSQUERYADDDIRECTORYRESULTS[1];
                if (!Microsoft.VisualStudio.ErrorHandler.Failed(trackProjectDocuments.OnQueryAddDirectories(this, dirs.Length, dirs, new VSQUERYADDDIRECTORYFLAGS[dirs.Length], results, null)) &&
                    results[0] == VSQUERYADDDIRECTORYRESULTS.VSQUERYADDDIRECTORYRESULTS_AddOK)
                {
                    trackProjectDocuments.OnAfterAddDirectories(this, dirs.Length, dirs);
                }
            }
        }
        catch (Exception ex)
        {
            Diagnostics2.Log.Error(ex, "failed to report directory (" + dir + ") to SCC");
        }
    }

    /// <summary>
    /// Reads and clears the pending request in one atomic step, so only one caller receives a given
    /// request; later callers get null until another build is requested.
    /// </summary>
    public BuildRequest TakePendingBuildRequest()
    {
        return System.Threading.Interlocked.Exchange(ref _PendingBuildRequest, null);
    }

    /// <summary>
    /// Reads the pending request without clearing it.
    /// </summary>
    public BuildRequest GetPendingBuildRequest()
    {
        return _PendingBuildRequest;
    }

    /// <summary>
    /// Maps the host's build type to solution-update flags, with Rebuild setting both BUILD and
    /// CLEAN, and starts an update of this project alone. The request is parked before the call so
    /// build code running inside it can find it, and it is cleared again if starting fails. Any
    /// other build type throws before anything is stored.
    /// </summary>
    private void OnBuildRequested(object sender, BuildRequest request)
    {
        var buildManager = GetService<SVsSolutionBuildManager, IVsSolutionBuildManager2>();
        VSSOLNBUILDUPDATEFLAGS flags = VSSOLNBUILDUPDATEFLAGS.SBF_OPERATION_NONE;
        switch (request.BuildType)
        {
            case VirtualProjectBuildType.Build:
                flags = VSSOLNBUILDUPDATEFLAGS.SBF_OPERATION_BUILD;
                break;
            case VirtualProjectBuildType.Clean:
                flags = VSSOLNBUILDUPDATEFLAGS.SBF_OPERATION_CLEAN;
                break;
            case VirtualProjectBuildType.Rebuild:
                flags = VSSOLNBUILDUPDATEFLAGS.SBF_OPERATION_BUILD | VSSOLNBUILDUPDATEFLAGS.SBF_OPERATION_CLEAN;
                break;
            default:
                throw new Exception("Invalid build type requested");
        }

        try
        {
            _PendingBuildRequest = request;
            ErrorHandler.ThrowOnFailure(buildManager.StartUpdateProjectConfigurations(1, new IVsHierarchy[] { this }, (uint)flags, 0));
        }
        catch
        {
            _PendingBuildRequest = null;
            throw;
        }
    }

    public void SaveProjectElement()
    {
        // Asks the solution to save this project element first; if that fails, saves straight to
        // the project file with the remember flag set.
        uint item = Editors.GetItemId(HostProject.GetPathToProjectFile());
        if (ErrorHandler.Failed(((IVsSolution)Site.GetService(typeof(SVsSolution))).SaveSolutionElement(0, this, item)))
            Save(HostProject.GetPathToProjectFile(), 1, 0);
    }

    /// <summary>
    /// A path counts as web or remote when it contains a scheme separator: a URL-style path does, a
    /// drive path such as C:\src\a.c does not, and null gives false.
    /// </summary>
    private static bool IsWebFile(string path) { return path?.Contains("://") == true; }

    /// <summary>
    /// Adds a task to this node's own provider only for messages whose file is a web path, and
    /// reports whether it did; messages for other paths return false and are left to the caller.
    /// </summary>
    public bool TryAddBuildTask(BuildMessage message, VSTASKPRIORITY category)
    {
        if (!IsWebFile(message.Location.File.FullPath))
            return false;

        if (_BuildLogTaskProvider == null)
            _BuildLogTaskProvider = new TaskProvider(Package);

        _BuildLogTaskProvider.Tasks.Add(new DocumentBuildTask(this, message));
        return true;
    }

    /// <summary>
    /// Removes only DocumentBuildTask entries and keeps every other task in the list. Refreshing is
    /// paused for the batch and resumed in finally even if a removal throws.
    /// </summary>
    public void ClearBuildTasks()
    {
        if (_BuildLogTaskProvider == null)
            return;

        try
        {
            _BuildLogTaskProvider.SuspendRefresh();
            // RemoveAt(i--) moves the index back so the item that slides into slot i is checked
            // too; with tasks [D, D, X], index 0 is removed twice and X stays.
            for (int i = 0; i < _BuildLogTaskProvider.Tasks.Count; i++)
                if (_BuildLogTaskProvider.Tasks[i] is DocumentBuildTask)
                    _BuildLogTaskProvider.Tasks.RemoveAt(i--);
        }
        finally
        { _BuildLogTaskProvider.ResumeRefresh(); }
    }

    public void RefreshFromHost()
    {
        // Takes the host model's current site.
        UpdateSite(HostProject.GetSite());
    }

    protected override Type ProjectType => HostProject?.GetProjectType();

    /// <summary>
    /// Only the unique-GUID property is overridden, for every item id, and it returns the host
    /// project's GUID with S_OK; all other properties go to the base.
    /// </summary>
    public override int GetGuidProperty(uint itemid, int iProperty, out Guid pguid)
    {
        if (iProperty == -2059) // unique GUID
        {
            pguid = HostProject.GetProjectGuid();
            return 0;
        }
        return base.GetGuidProperty(itemid, iProperty, out pguid);
    }

    /// <summary>
    /// Answers four hierarchy properties from the host model. ProjectDir and Name both come from
    /// the project file path, so C:\p\app.proj gives C:\p and app. A new automation object is built
    /// on each ExtObject request, and every other id yields null.
    /// </summary>
    protected override object GetHierarchyProperty(__VSHPROPID id)
    {
        switch (id)
        {
            case __VSHPROPID.VSHPROPID_ConfigurationProvider: return ConfigProvider;
            case __VSHPROPID.VSHPROPID_ExtObject: return new ProjectAutomationObject(GetService<EnvDTE.DTE, EnvDTE.DTE>(), this);
            case __VSHPROPID.VSHPROPID_ProjectDir: return Path.GetDirectoryName(HostProject.GetPathToProjectFile());
            case __VSHPROPID.VSHPROPID_Name: return Path.GetFileNameWithoutExtension(HostProject.GetPathToProjectFile());
        }
        return null;
    }

    #region IVsProject Members
    /// <summary>
    /// Resolves a path in three steps: an item from ParseCanonicalName with standard priority, then
    /// a path claimed by the remote file access with external priority and a newly minted item id,
    /// then the file NavigateToDocument is tracking. Every branch returns S_OK, and pfFound tells
    /// whether the file matched. When trace logging is on, the finally block logs the outcome.
    /// </summary>
    public int IsDocumentInProject(string pszMkDocument, out int pfFound, VSDOCUMENTPRIORITY[] pdwPriority, out uint pitemid)
    {
        pfFound = 0;
        pitemid = 0;

        try
        {
            // Normalizes in place, so the lookups below and the log in finally all use the
            // normalized form.
            VirtualHierarchyBase.NormalizePath(ref pszMkDocument);
            if (ErrorHandler.Succeeded(ParseCanonicalName(pszMkDocument, out pitemid)))
            {
                pfFound = 1;
                if (pdwPriority != null && pdwPriority.Length != 0)
                    pdwPriority[0] = VSDOCUMENTPRIORITY.DP_Standard;

                return VSConstants.S_OK;
            }

            // Reached only after ParseCanonicalName failed, for example for a remote path while
            // implicit items are suppressed.
            if (HostProject.GetRemoteFileAccess()?.Handles(pszMkDocument) == true)
            {
                pfFound = 1;
                pitemid = GetItemId(new BasicFileInfo(pszMkDocument, FileLocation.Remote));
                if (pdwPriority != null && pdwPriority.Length != 0)
                    pdwPriority[0] = VSDOCUMENTPRIORITY.DP_External;

                return VSConstants.S_OK;
            }

            // _MkDocument holds a file only during NavigateToDocument with tracking on, so this
            // branch matches only then.
            if (_MkDocument.File == pszMkDocument)
            {
                pfFound = 1;
                pitemid = GetItemId(_MkDocument);
                return VSConstants.S_OK;
            }

            pfFound = 0;

            return VSConstants.S_OK;
        }
        finally
        {
            if (Diagnostics2.traceLog.IsEnabled())
                Diagnostics2.Log.Info($"IsDocumentInProject(\"{HostProject.GetPathToProjectFile()}\", \"{pszMkDocument}\") -> {pfFound}/{pdwPriority?.FirstOrDefault()}/{pitemid}");
        }
    }

    /// <summary>
    /// Tries the item's path entry first and then the project-file mapping for the id; returns
    /// E_INVALIDARG when neither gives a path.
    /// </summary>
    public int GetMkDocument(uint itemid, out string pbstrMkDocument)
    {
        pbstrMkDocument = GetRelativePathEntry(itemid, false)?.GetFileInfo().File;
        if (pbstrMkDocument != null) return VSConstants.S_OK;
        pbstrMkDocument = GetProjectFile(itemid).File;
        if (pbstrMkDocument != null) return VSConstants.S_OK;
        return VSConstants.E_INVALIDARG;
    }

    public int OpenItem(uint itemid, ref Guid rguidLogicalView, IntPtr punkDocDataExisting, out IVsWindowFrame ppWindowFrame)
    {
        // A plain open respects the active editor and requests no specific editor.
        return OpenItemInternal(itemid, ref rguidLogicalView, punkDocDataExisting, OpenFileEventArgs.ViewOpenMode.RespectActiveEditor, out ppWindowFrame, null);
    }

    /// <summary>
    /// Shared opener behind OpenItem, ReopenItem, OpenItemWithSpecific and OpenDocument. An id
    /// without a path entry may still map to the project file, which opens the same way. Entries
    /// whose location is neither local nor remote are refused with E_INVALIDARG.
    /// </summary>
    internal int OpenItemInternal(uint itemid, ref Guid logicalView, IntPtr docDataExisting, OpenFileEventArgs.ViewOpenMode openMode, out IVsWindowFrame frame, OpenFileEventArgs.NameSpecificEditorInfo specificEditor = null)
    {
        var entry = GetRelativePathEntry(itemid, false);
        if (entry == null)
        {
            var fileInfo = GetProjectFile(itemid);
            if (fileInfo.File != null)
            {
                frame = Editors.OpenFile(new ConfigEntry(this, itemid), fileInfo, openMode, false, logicalView, specificEditor);
                return VSConstants.S_OK;
            }

            frame = null;
            return VSConstants.E_INVALIDARG;	// File not part of the project
        }

        var file = entry.GetFileInfo();
        if (file.Location != FileLocation.Local && file.Location != FileLocation.Remote)
        {
            frame = null;
            return VSConstants.E_INVALIDARG;
        }

        frame = Editors.OpenFile(new ConfigEntry(this, itemid), file, openMode, false, logicalView, specificEditor);
        return VSConstants.S_OK;
    }

    public int GetItemContext(uint itemid, out Microsoft.VisualStudio.OLE.Interop.IServiceProvider ppSP)
    {
        // All items share one provider, and that provider supplies no services.
        ppSP = _ServiceProvider;
        return VSConstants.S_OK;
    }

    public int GenerateUniqueItemName(uint itemidLoc, string pszExt, string pszSuggestedRoot, out string pbstrItemName)
    {
        throw new NotSupportedException();
    }

    public int AddItem(uint itemidLoc, VSADDITEMOPERATION dwAddItemOperation, string pszItemName, uint cFilesToOpen, string[] rgpszFilesToOpen, IntPtr hwndDlgOwner, VSADDRESULT[] pResult)
    {
        throw new NotSupportedException();
    }

    #endregion

    /// <summary>
    /// Built anew on each read and always points at the root item.
    /// </summary>
    public override ConfigEntry HierarchyNode => new ConfigEntry { Owner = this, Index = VirtualHierarchyBase.RootItemId };

    /// <summary>
    /// Uses the host directly when it is a code-sense project; otherwise it goes one level through
    /// a host that exposes one, and returns null when neither applies.
    /// </summary>
    IClangCodeSenseCompatibleProject IClangCodeSenseCompatibleProjectHost.Project
    {
        get
        {
            var project = HostProject as IClangCodeSenseCompatibleProject;
            if (project == null)
            {
                var host = HostProject as IClangCodeSenseCompatibleProjectHost;
                if (host == null)
                    return null;
                project = host.Project;
            }
            return project;
        }
    }

    public override int SetSite(Microsoft.VisualStudio.OLE.Interop.IServiceProvider psp)
    {
        int result = base.SetSite(psp);
        // With a null site only the base call runs and the subscription is left as it is.
        if (psp != null)
        {
            var buildManager = GetService<SVsSolutionBuildManager, IVsSolutionBuildManager>();
            if (buildManager != null)
            {
                // The listener is kept in a static field, so the last node to receive a site
                // replaces it for every instance. The advise cookie is kept so the subscription
                // can be removed again.
                if (_SolutionBuildEventsCookie != 0)
                    _SolutionBuildEventsManager.UnadviseUpdateSolutionEvents(_SolutionBuildEventsCookie);
                _SolutionBuildListener = new SolutionBuildListener(buildManager);
                buildManager.AdviseUpdateSolutionEvents(_SolutionBuildListener, out _SolutionBuildEventsCookie);
                _SolutionBuildEventsManager = buildManager;
            }
        }
        return result;
    }

    /// <summary>
    /// Disposes the host model, empties and disposes the build-log task provider, unregisters from
    /// the editable file manager and unadvises solution events before the base closes. The cookie
    /// is zeroed so a later SetSite does not unadvise it a second time.
    /// </summary>
    public override int Close()
    {
        ((IDisposable)HostProject).Dispose();
        if (_BuildLogTaskProvider != null)
        {
            _BuildLogTaskProvider.SuspendRefresh();
            _BuildLogTaskProvider.Tasks.Clear();
            _BuildLogTaskProvider.ResumeRefresh();
            _BuildLogTaskProvider.Dispose();
            _BuildLogTaskProvider = null;
        }
        _EditableFileManager.RegisterProject(this, false);
        if (_SolutionBuildEventsCookie != 0)
        {
            _SolutionBuildEventsManager.UnadviseUpdateSolutionEvents(_SolutionBuildEventsCookie);
            _SolutionBuildEventsCookie = 0;
        }
        return base.Close();
    }

    public int GetClassID(out Guid pClassID)
    {
        pClassID = ProjectClassId;
        return VSConstants.S_OK;
    }

    /// <summary>
    /// False when the host cannot save through IVirtualProjectPathLoader.
    /// </summary>
    public bool HasUnsavedChanges => (HostProject as IVirtualProjectPathLoader)?.IsDirty() ?? false;

    public override RemoteFileManager RemoteFileAccess => HostProject.GetRemoteFileAccess();

    /// <summary>
    /// Runs the solution lookup on the main thread, so the property can be read from any thread.
    /// </summary>
    public string SolutionFilePath { get { return ExtensionHost.RunOnMainThread(new Func<string>(GetSolutionFilePath)); } }

    int IPersistFileFormat.IsDirty(out int isDirty)
    {
        isDirty = HasUnsavedChanges ? 1 : 0;
        return VSConstants.S_OK;
    }

    public int InitNew(uint nFormatIndex)
    {
        return VSConstants.S_OK;
    }

    /// <summary>
    /// Lets the host prepare for the file, then tries SCC registration again, because the
    /// constructor's attempt may have found no SCC data or no manager.
    /// </summary>
    public int Load(string pszFilename, uint grfMode, int fReadOnly)
    {
        (HostProject as IVirtualProjectPathLoader)?.PrepareToLoadFile(pszFilename);
        LoadSccInfo();
        return VSConstants.S_OK;
    }

    /// <summary>
    /// Registers with the SCC manager using the host's data, and skips when the host gives none or
    /// registration already succeeded. Passing false keeps the manager lookup retryable, and errors
    /// are logged rather than thrown, so a later Load can try again.
    /// </summary>
    private void LoadSccInfo()
    {
        SccInformation info = (HostProject as ISourceControlledProject)?.GetSccInformation();

        if (info == null || _SccProviderRegistered)
            return;

        try
        {
            var mgr = GetSccManager(false);
            if (mgr != null)
            {
                ErrorHandler.ThrowOnFailure(mgr.RegisterSccProject(this, info.ProjectName, info.AuxPath, info.LocalPath, info.Provider));
                _SccProviderRegistered = true;
            }
        }
        catch (Exception ex)
        {
            Diagnostics2.Log.Error(ex, "failed to register project with Source Control");
        }
    }

    /// <summary>
    /// Only hosts that implement IVirtualProjectPathLoader can save; all others get
    /// NotImplementedResult. A non-zero fRemember becomes true.
    /// </summary>
    public int Save(string pszFilename, int fRemember, uint nFormatIndex)
    {
        var embeddable = HostProject as IVirtualProjectPathLoader;
        if (embeddable == null)
            return NotImplementedResult;

        embeddable.Save(pszFilename, fRemember != 0);
        return VSConstants.S_OK;
    }

    public int SaveCompleted(string pszFilename)
    {
        return VSConstants.S_OK;
    }

    public int GetCurFile(out string ppszFilename, out uint pnFormatIndex)
    {
        ppszFilename = HostProject.GetPathToProjectFile();
        pnFormatIndex = 0;
        return VSConstants.S_OK;
    }

    public int GetFormatList(out string ppszFormatList)
    {
        ppszFormatList = "";
        return VSConstants.S_OK;
    }

    /// <summary>
    /// Removal is refused for every item id.
    /// </summary>
    public int RemoveItem(uint grfFlags, uint itemid, out int pfResult)
    {
        pfResult = 0;
        return VirtualHierarchyBase.FailedResult;
    }

    /// <summary>
    /// The root item reopens the project file itself. For other items a specific-editor record is
    /// built only when an editor type or a physical view was actually given; otherwise the default
    /// open picks the editor.
    /// </summary>
    public int ReopenItem(uint itemid, ref Guid rguidEditorType, string pszPhysicalView, ref Guid rguidLogicalView, IntPtr punkDocDataExisting, out IVsWindowFrame ppWindowFrame)
    {
        if (itemid == VirtualHierarchyBase.RootItemId)
        {
            OpenProjectFileInternal(HostProject.GetPathToProjectFile(), 0, ref rguidEditorType, pszPhysicalView, ref rguidLogicalView, punkDocDataExisting, out ppWindowFrame);
            return VSConstants.S_OK;
        }

        OpenFileEventArgs.NameSpecificEditorInfo specificEditor = null;
        if (rguidEditorType != new Guid() || pszPhysicalView != null)
            specificEditor = new OpenFileEventArgs.NameSpecificEditorInfo() { EditorType = rguidEditorType, PhysicalView = pszPhysicalView };

        return OpenItemInternal(itemid, ref rguidLogicalView, punkDocDataExisting, OpenFileEventArgs.ViewOpenMode.RespectActiveEditor, out ppWindowFrame, specificEditor);
    }

    public EditableDocumentHandle GetDocumentNode(BasicFileInfo file, bool activate)
    {
        // Returns the manager's handle for the file and supplies OpenDocument as the way to open
        // it.
        return _EditableFileManager.GetDocument(ToDocumentPath(file), () => OpenDocument(file, activate));
    }

    public EditableTextHandle GetEditableDocument(BasicFileInfo file)
    {
        // Excluded files give null text, and the second delegate lets the manager check exclusion
        // itself.
        return _EditableFileManager.GetEditableText(ToDocumentPath(file),
            () => Editors.IsExcluded(file.File) ? null : ReadDocumentText(file),
            () => Editors.IsExcluded(file.File));
    }

    /// <summary>
    /// Prefers the text of an open editor buffer, so unsaved edits win over the disk copy; any
    /// error from that lookup is ignored and the file is read instead. Local files are read
    /// directly. Other files are downloaded into a temporary file that is disposed after reading,
    /// and with no remote file access they throw.
    /// </summary>
    public string ReadDocumentText(BasicFileInfo file)
    {
        try
        {
            string text = Editors.GetOpenDocumentText(file);
            if (text != null)
                return text;
        }
        catch
        {
        }

        if (file.Location == FileLocation.Local)
            return File.ReadAllText(file.File);

        if (RemoteFileAccess == null)
            throw new Exception("No remote file access manager to read " + file.File);

        using (var tempFile = ExtensionHost.CreateTemporaryFile())
        {
            RemoteFileAccess.DownloadFile(file.File, tempFile.Path);
            return File.ReadAllText(tempFile.Path);
        }
    }

    /// <summary>
    /// Refreshes open editors for project items that pass the filter. A null filter matches every
    /// open file, even one with no path entry, while a non-null filter only sees files that have
    /// one. Files with no document cookie are skipped, and the matches are collected into an array
    /// before any refresh runs.
    /// </summary>
    public void ApplyToMatchingDocuments(Func<ProjectItemNode, bool> filter)
    {
        var matchingFiles = Editors.OpenFiles
            .Select(f => new ContextItemPair<OpenFileEventArgs.OpenedFile, ProjectItemNode>(f, GetRelativePathEntry(f.ItemId, false)))
            .Where(p => filter == null || (p.Item != null && filter(p.Item)))
            .ToArray();

        foreach (var pair in matchingFiles)
        {
            if (pair.Context.DocCookie != 0)
                Editors.RefreshOpenFile(this, pair.Context);
        }
    }

    /// <summary>
    /// While DocumentNavigator opens the file, _MkDocument can hold it so IsDocumentInProject
    /// claims it for this project. The finally block resets the field even if the open throws, and
    /// also when tracking was off.
    /// </summary>
    public void NavigateToDocument(BasicFileInfo file, bool trackDocument)
    {
        try
        {
            if (trackDocument)
                _MkDocument = file;
            DocumentNavigator.Open(Site, file.File, null);
        }
        finally
        {
            _MkDocument = default(BasicFileInfo);
        }
    }

    #region IVsSccProject2
    public int SccGlyphChanged(int cAffectedNodes, uint[] rgitemidAffectedNodes, VsStateIcon[] rgsiNewGlyphs, uint[] rgdwNewSccStatus)
    {
        // The three arrays are parallel and are read up to cAffectedNodes.
        for (int i = 0; i < cAffectedNodes; i++)
            SetSccGlyph(rgitemidAffectedNodes[i], rgsiNewGlyphs[i], rgdwNewSccStatus[i]);
        return VSConstants.S_OK;
    }

    /// <summary>
    /// Fetches the SCC manager lazily and caches it once found. With markQueried true, the lookup
    /// is marked done before it runs, so a missing manager or a failed lookup is not repeated; with
    /// false it stays retryable. Errors are logged and the cached value, possibly null, is
    /// returned.
    /// </summary>
    private IVsSccManager2 GetSccManager(bool markQueried)
    {
        if (_SccManager == null && !_SccManagerQueried)
        {
            try
            {
                if (markQueried)
                    _SccManagerQueried = true;
                _SccManager = GetService<SVsSccManager, IVsSccManager2>();
            }
            catch (Exception ex)
            {
                Diagnostics2.Log.Error(ex, "failed to get an instance of SVsSccManager");
            }
        }
        return _SccManager;
    }

    /// <summary>
    /// Only local files get glyphs. Before asking the manager, the file's directory is reported and
    /// the node's state is updated; a failed glyph query gives no icon. Because markQueried is true
    /// here, once the manager is found missing, later icon requests skip the lookup.
    /// </summary>
    protected override VsStateIcon GetStateIcon(ProjectItemNode node)
    {
        var sccManager = GetSccManager(true);
        if (sccManager == null)
            return VsStateIcon.STATEICON_NOSTATEICON;

        var file = node.GetFileInfo();
        if (file.Location != FileLocation.Local)
            return VsStateIcon.STATEICON_NOSTATEICON;

        ReportDirectoryToSCC(file.File, null);
        node.UpdateState();

        VsStateIcon[] icons = new VsStateIcon[1];
        uint[] status = new uint[1];
        if (ErrorHandler.Succeeded(sccManager.GetSccGlyph(1, new[] { file.File }, icons, status)))
            return icons[0];

        return VsStateIcon.STATEICON_NOSTATEICON;
    }

    /// <summary>
    /// Only stores the new location on the host when it supports SCC; registering with the manager
    /// is left to LoadSccInfo.
    /// </summary>
    public int SetSccLocation(string pszSccProjectName, string pszSccAuxPath, string pszSccLocalPath, string pszSccProvider)
    {
        Diagnostics2.Log.Info("SetSccLocation(" + pszSccProjectName + ", " + pszSccAuxPath + ", " + pszSccLocalPath + ", " + pszSccProvider + ")");
        var sccProject = HostProject as ISourceControlledProject;
        if (sccProject != null)
            sccProject.SetSccInformation(new SccInformation { ProjectName = pszSccProjectName, AuxPath = pszSccAuxPath, LocalPath = pszSccLocalPath, Provider = pszSccProvider });
        return VSConstants.S_OK;
    }

    /// <summary>
    /// A local file reports one path with one flag holding the enum's default value; anything else
    /// reports empty arrays. The native blocks are allocated in CoTaskMem and passed to the caller
    /// through the out arrays.
    /// </summary>
    public int GetSccFiles(uint itemid, CALPOLESTR[] pCaStringsOut, CADWORD[] pCaFlagsOut)
    {
        BasicFileInfo? file = GetRelativePathEntry(itemid, false)?.GetFileInfo();
        if (file.HasValue && file.Value.Location == FileLocation.Local)
        {
            pCaStringsOut[0] = SccFileMarshal.MarshalStrings(new[] { file.Value.File });
            pCaFlagsOut[0] = SccFileMarshal.MarshalFlags(new tagVsSccFilesFlags[1]);
        }
        else
        {
            pCaStringsOut[0] = SccFileMarshal.MarshalStrings(null);
            pCaFlagsOut[0] = SccFileMarshal.MarshalFlags(null);
        }
        return VSConstants.S_OK;
    }

    public int GetSccSpecialFiles(uint itemid, string pszSccFile, CALPOLESTR[] pCaStringsOut, CADWORD[] pCaFlagsOut)
    {
        return NotImplementedResult;
    }
    #endregion

    /// <summary>
    /// Null names fail. Known items resolve through FindItemId. Otherwise, unless implicit items
    /// are suppressed, an item id is created on demand: web paths only when the remote file access
    /// handles them, all other paths as local files. An unknown C:\x\y.c becomes a local implicit
    /// item, while a URL path with no handling remote access fails.
    /// </summary>
    public override int ParseCanonicalName(string pszName, out uint pitemid)
    {
        if (pszName == null)
        {
            pitemid = 0;
            return VirtualHierarchyBase.FailedResult;
        }

        pitemid = FindItemId(pszName);
        if (pitemid != 0)
            return VSConstants.S_OK;

        if (!_SuppressImplicitItems)
        {
            bool isRemote = IsWebFile(pszName);
            if (!isRemote || HostProject.GetRemoteFileAccess()?.Handles(pszName) == true)
                pitemid = GetItemId(new BasicFileInfo(pszName, isRemote ? FileLocation.Remote : FileLocation.Local));
        }

        if (pitemid == 0)
            return VirtualHierarchyBase.FailedResult;
        return VSConstants.S_OK;
    }

    #region IVsProject3 implementation
    public int AddItemWithSpecific(uint itemidLoc, VSADDITEMOPERATION dwAddItemOperation, string pszItemName, uint cFilesToOpen, string[] rgpszFilesToOpen, IntPtr hwndDlgOwner, uint grfEditorFlags, ref Guid rguidEditorType, string pszPhysicalView, ref Guid rguidLogicalView, VSADDRESULT[] pResult)
    {
        // Adding items is refused by throwing.
        throw new ProjectOperationNotSupportedException();
    }

    public int OpenItemWithSpecific(uint itemid, uint grfEditorFlags, ref Guid rguidEditorType, string pszPhysicalView, ref Guid rguidLogicalView, IntPtr punkDocDataExisting, out IVsWindowFrame ppWindowFrame)
    {
        // A specific-editor record is always passed here, even with an empty editor type, unlike
        // in ReopenItem.
        var specificEditor = new OpenFileEventArgs.NameSpecificEditorInfo() { EditorFlags = grfEditorFlags, EditorType = rguidEditorType, PhysicalView = pszPhysicalView };
        return OpenItemInternal(itemid, ref rguidLogicalView, punkDocDataExisting, OpenFileEventArgs.ViewOpenMode.RespectActiveEditor, out ppWindowFrame, specificEditor);
    }

    /// <summary>
    /// A transfer of a known item to the same path is accepted as a no-op; any real move is logged
    /// and refused by throwing.
    /// </summary>
    public int TransferItem(string pszMkDocumentOld, string pszMkDocumentNew, IVsWindowFrame punkWindowFrame)
    {
        if (pszMkDocumentOld == pszMkDocumentNew && FindItemId(pszMkDocumentOld) != 0)
            return VSConstants.S_OK;

        Diagnostics2.Log.Info("Unsupported TransferItem(" + pszMkDocumentOld + " => " + pszMkDocumentNew + ")");
        throw new ProjectOperationNotSupportedException();
    }
    #endregion

    public ITrackable GetDocumentView(BasicFileInfo file)
    {
        // Opens and activates the document, then exposes it as trackable.
        return OpenDocument(file, true).AsTrackable();
    }

    public void ApplyProjectChange(ProjectChange change)
    {
        // Passes the change's path and kind to the base hierarchy's change handling.
        ApplyChange(change.Path, change.Kind);
    }

    /// <summary>
    /// Prompts only when the solution's startup project can be read and is not this node; answering
    /// no leaves it unchanged.
    /// </summary>
    public void PromptSetStartupProject()
    {
        var buildManager = GetService<SVsSolutionBuildManager, IVsSolutionBuildManager>();
        IVsHierarchy startupProject;
        if (ErrorHandler.Succeeded(buildManager.get_StartupProject(out startupProject)) && startupProject != this &&
            Dialogs2.AskYesNo("Do you also want to set " + PathHelper.GetShortName(HostProject.GetPathToProjectFile()) + " as a startup project on the solution level?"))
        {
            ErrorHandler.ThrowOnFailure(buildManager.set_StartupProject(this));
        }
    }

    internal static DocumentPath ToDocumentPath(BasicFileInfo file)
    {
        // The third argument is false for local files and true for every other location, including
        // remote.
        if (file.Location == FileLocation.Local)
            return new DocumentPath(file.File, null, false);
        return new DocumentPath(file.File, null, true);
    }

    /// <summary>Opens the document using the default editor and returns the tracked document for it</summary>
    private DocumentTracker.TrackedDocument OpenDocument(BasicFileInfo file, bool activateDocument)
    {
        // The same path is used for the project lookup and for the error messages below.
        DocumentPath path = ToDocumentPath(file);

        int inProject;
        VSDOCUMENTPRIORITY[] priority = new VSDOCUMENTPRIORITY[1];
        uint itemID;
        // A file the project does not claim still gets an item id minted for it, so the opener
        // below always has an id.
        ErrorHandler.ThrowOnFailure(IsDocumentInProject(path.FullPath, out inProject, priority, out itemID));
        if (inProject == 0)
            itemID = GetItemId(file);

        Guid nullView = default(Guid);
        IVsWindowFrame frame;
        // Activation opens the item while ignoring the active editor; otherwise the frame opens
        // hidden.
        ErrorHandler.ThrowOnFailure(OpenItemInternal(itemID, ref nullView, IntPtr.Zero, activateDocument ? OpenFileEventArgs.ViewOpenMode.IgnoreActiveEditor : OpenFileEventArgs.ViewOpenMode.Hidden, out frame, null));

        if (frame == null)
            throw new Exception($"Failed to open {path} - empty frame");

        object docData;
        // Both values are needed: the document data to check for text, and the cookie to find the
        // tracker entry.
        ErrorHandler.ThrowOnFailure(frame.GetProperty((int)__VSFPROPID.VSFPROPID_DocData, out docData));
        object docCookie;
        ErrorHandler.ThrowOnFailure(frame.GetProperty((int)__VSFPROPID.VSFPROPID_DocCookie, out docCookie));

        // Text data is accepted either directly as IVsTextLines or through a buffer provider;
        // anything else throws below.
        IVsTextLines lines = docData as IVsTextLines;
        if (lines == null)
            (docData as IVsTextBufferProvider)?.GetTextBuffer(out lines);

        if (lines == null)
            throw new Exception($"Failed to open {path} - not a text file");

        // The cookie must already be known to the document manager from its opened event; if it is
        // not, this throws.
        uint cookie = Convert.ToUInt32(docCookie);
        return Package.DocumentManager.FindById(cookie) ?? throw new Exception(file.File + " did not raise the document opened event");
    }

    /// <summary>
    /// Forwards through the shared static listener, which exists once any node has received a site;
    /// errors are logged rather than thrown.
    /// </summary>
    public void NotifyActiveConfigChanged()
    {
        try
        {
            _SolutionBuildListener?.OnActiveProjectCfgChange(this);
        }
        catch (Exception ex)
        {
            Diagnostics2.Log.Error(ex, "failed to update the active project configuration for " + HostProject?.GetPathToProjectFile());
        }
    }

    /// <summary>
    /// Null until SetCanonicalDocuments is called.
    /// </summary>
    CanonicalDocumentPath[] _CanonicalDocuments;
    public CanonicalDocumentPath[] CanonicalDocuments
    {
        get { return _CanonicalDocuments; }
        private set { _CanonicalDocuments = value; }
    }

    /// <summary>
    /// Converts each path to its canonical form, with null staying null, and then refreshes file
    /// access so the manager sees the new set.
    /// </summary>
    public void SetCanonicalDocuments(DocumentPath[] documents)
    {
        CanonicalDocuments = documents?.ArraySelect(p => CanonicalDocumentPath.Make(p));
        _EditableFileManager.RefreshFileAccess();
    }

    private void OnSaveRequested(object sender, EventArgs e)
    {
        // Host save requests use the solution-first save.
        SaveProjectElement();
    }

    /// <summary>
    /// Joins the directory and file name from the solution service; it is reached through
    /// SolutionFilePath, which runs it on the main thread.
    /// </summary>
    private string GetSolutionFilePath()
    {
        string pbstrSolutionDirectory, pbstrSolutionFile, pbstrUserOptsFile;
        ErrorHandler.ThrowOnFailure(GetService<SVsSolution, IVsSolution>().GetSolutionInfo(out pbstrSolutionDirectory, out pbstrSolutionFile, out pbstrUserOptsFile));
        return Path.Combine(pbstrSolutionDirectory, pbstrSolutionFile);
    }

    /// <summary>
    /// Both fields are captured on the thread that constructs the node; OnHostStateChanged compares
    /// the current thread with this id to decide whether to post itself to this dispatcher.
    /// </summary>
    readonly System.Windows.Threading.Dispatcher _Dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
    readonly int _DispatcherThreadID = System.Threading.Thread.CurrentThread.ManagedThreadId;

    /// <summary>
    /// Configuration source for ConfigProvider; it reads the configurations on every access and
    /// yields null while ProjectSettings is null.
    /// </summary>
    private class ProjectConfigurationSource : ConfigProvider.IConfigSource
    {
        private VirtualProjectNode _Project;

        public ProjectConfigurationSource(VirtualProjectNode project)
        {
            _Project = project;
        }

        public ConfigurationSet Source => _Project.ProjectSettings?.Configurations;
    }

    /// <summary>
    /// Completion callback returned by AsyncWithCustomAutosave. Disposing it sends the OnAfter
    /// notice, and an error there is logged rather than thrown into the caller.
    /// </summary>
    private class ActionDisposable : IDisposable
    {
        private readonly Action _Operation;

        public ActionDisposable(Action operation)
        {
            _Operation = operation;
        }

        public void Dispose()
        {
            try
            {
                _Operation();
            }
            catch (Exception ex)
            {
                Diagnostics2.Log.Error(ex, "failed to complete an SCC-related operation");
            }
        }
    }

    /// <summary>
    /// Error-list task built from a parsed build message. Text, line and document come from the
    /// message, and the task cannot be edited, checked or deleted. Errors get high priority and the
    /// error category, warnings get normal priority and the warning category, and other message
    /// types keep the defaults.
    /// </summary>
    private class BuildLogTask : Task, IVsErrorItem
    {
        VirtualProjectNode _Project;
        BuildMessage _Message;
        __VSERRORCATEGORY _Category;

        public BuildLogTask(VirtualProjectNode project, BuildMessage message)
        {
            _Project = project;
            _Message = message;
            Text = message.Text;
            Line = message.Location.Start.Line;
            Document = message.Location.File.FullPath;
            IsTextEditable = false;
            IsCheckedEditable = false;
            CanDelete = false;
            Category = TaskCategory.BuildCompile;
            switch (message.Type)
            {
                case ParsedBuildMessageType.Error: Priority = TaskPriority.High; _Category = __VSERRORCATEGORY.EC_ERROR; break;
                case ParsedBuildMessageType.Warning: Priority = TaskPriority.Normal; _Category = __VSERRORCATEGORY.EC_WARNING; break;
            }
        }

        protected override void OnNavigate(EventArgs e)
        {
            // Navigation opens the message's file with a span covering only its start line.
            DocumentNavigator.Open(_Project.Site, _Message.Location.File.FullPath, new TextSpan() { iStartLine = _Message.Location.Start.Line, iEndLine = _Message.Location.Start.Line });
        }

        public int GetHierarchy(out IVsHierarchy phier)
        {
            // Reports this node as the hierarchy that owns the error item.
            phier = _Project;
            return VSConstants.S_OK;
        }

        public int GetCategory(out uint pCategory)
        {
            pCategory = (uint)_Category;
            return VSConstants.S_OK;
        }
    }

    private class BuildLogErrorTask : BuildLogTask
    {
        public BuildLogErrorTask(VirtualProjectNode project, BuildMessage message)
            : base(project, message)
        {
        }
    }

    /// <summary>
    /// The task type that TryAddBuildTask creates and ClearBuildTasks removes; it replaces the
    /// BuildCompile category set by the base with CodeSense.
    /// </summary>
    private class DocumentBuildTask : BuildLogTask
    {
        public DocumentBuildTask(VirtualProjectNode project, BuildMessage message)
            : base(project, message)
        {
            Category = TaskCategory.CodeSense;
        }
    }

    /// <summary>
    /// Solution-event sink in which only OnActiveProjectCfgChange does any work; the other events
    /// just return S_OK.
    /// </summary>
    private class SolutionBuildListener : IVsUpdateSolutionEvents
    {
        private IVsSolutionBuildManager _BuildManager;

        public SolutionBuildListener(IVsSolutionBuildManager buildManager)
        {
            _BuildManager = buildManager;
        }

        public int UpdateSolution_Begin(ref int pfCancelUpdate) => VSConstants.S_OK;
        public int UpdateSolution_Done(int fSucceeded, int fModified, int fCancelCommand) => VSConstants.S_OK;
        public int UpdateSolution_StartUpdate(ref int pfCancelUpdate) => VSConstants.S_OK;
        public int UpdateSolution_Cancel() => VSConstants.S_OK;

        /// <summary>
        /// For this project type only, looks up the active configuration and invalidates it. A
        /// configuration of any other type is treated as an error, errors are logged, and S_OK is
        /// returned in every case.
        /// </summary>
        public int OnActiveProjectCfgChange(IVsHierarchy pIVsHierarchy)
        {
            var project = pIVsHierarchy as VirtualProjectNode;
            if (project != null)
            {
                IVsProjectCfg[] activeConfigs = new IVsProjectCfg[1];
                try
                {
                    ErrorHandler.ThrowOnFailure(_BuildManager.FindActiveProjectCfg(IntPtr.Zero, IntPtr.Zero, project, activeConfigs));
                    var config = activeConfigs[0] as ConfigProvider.ProjectConfig;
                    if (config != null)
                        config.Invalidate();
                    else
                        throw new Exception($"Active project configuration ({activeConfigs[0]}) is of invalid type");
                }
                catch (Exception ex)
                {
                    Diagnostics2.Log.Error(ex, "failed to apply active configuration change");
                }
            }
            return VSConstants.S_OK;
        }
    }

    /// <summary>
    /// Builds COM counted arrays in CoTaskMem for GetSccFiles; a null input gives an empty struct
    /// with a zero count and a null pointer.
    /// </summary>
    private static class SccFileMarshal
    {
        /// <summary>
        /// Allocates one pointer slot per string plus a separate Unicode copy of each string; two
        /// strings in a 64-bit process need a 16-byte pointer block and two string blocks. Whoever
        /// receives the struct owns all of these blocks.
        /// </summary>
        public static CALPOLESTR MarshalStrings(string[] strings)
        {
            CALPOLESTR result = default(CALPOLESTR);
            if (strings != null)
            {
                result.cElems = (uint)strings.Length;
                int pointerSize = Marshal.SizeOf(typeof(IntPtr));
                result.pElems = Marshal.AllocCoTaskMem(strings.Length * pointerSize);
                IntPtr current = result.pElems;
                foreach (string str in strings)
                {
                    IntPtr nativeString = Marshal.StringToCoTaskMemUni(str);
                    Marshal.WriteIntPtr(current, nativeString);
                    // The address is advanced with 64-bit arithmetic, so it is not truncated in a
                    // 64-bit process.
                    current = new IntPtr(current.ToInt64() + pointerSize);
                }
            }
            return result;
        }

        /// <summary>
        /// Same layout for flags, four bytes per entry; one flag gives a 4-byte block holding its
        /// integer value.
        /// </summary>
        public static CADWORD MarshalFlags(tagVsSccFilesFlags[] flags)
        {
            CADWORD result = default(CADWORD);
            if (flags != null)
            {
                result.cElems = (uint)flags.Length;
                int elementSize = Marshal.SizeOf(typeof(uint));
                result.pElems = Marshal.AllocCoTaskMem(flags.Length * elementSize);
                IntPtr current = result.pElems;
                foreach (tagVsSccFilesFlags flag in flags)
                {
                    Marshal.WriteInt32(current, (int)flag);
                    current = new IntPtr(current.ToInt64() + elementSize);
                }
            }
            return result;
        }
    }

    /// <summary>
    /// List of lines whose edits are written through to a text buffer: additions insert lines,
    /// removals delete whole lines and replacements overwrite line text. The base notification runs
    /// first, so the collection and its listeners already show the change when the buffer is
    /// updated or when an unsupported action throws.
    /// </summary>
    private class TextLinesCollection : ObservableCollection<string>
    {
        private readonly IVsTextLines _Lines;

        public TextLinesCollection(IVsTextLines lines, string[] initialLines)
            : base(initialLines)
        {
            _Lines = lines;
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnCollectionChanged(e);
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Reset:
                    throw new Exception("Removing all lines from the text editor is not supported");
                case NotifyCollectionChangedAction.Move:
                    throw new Exception("Moving text editor lines is not supported");
                case NotifyCollectionChangedAction.Add:
                    // Lines are inserted at the collection index, which also serves as the buffer
                    // line number.
                    LineTextHelper.InsertLines(_Lines, e.NewStartingIndex, e.NewItems.OfType<string>().ToArray(), 0, null);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    // The range runs from column 0 of the first removed line to column 0 of the
                    // line after the last, so the line breaks are removed too; removing 2 items at
                    // index 3 deletes (3,0)-(5,0).
                    LineTextHelper.ReplaceText(_Lines, new SourceRange(new SourceCoordinates(e.OldStartingIndex, 0), new SourceCoordinates(e.OldStartingIndex + e.OldItems.Count, 0)), "");
                    break;
                case NotifyCollectionChangedAction.Replace:
                    // The counts must match because each new item replaces one old line in place.
                    if (e.OldItems.Count != e.NewItems.Count)
                        throw new Exception("Replacing lines with mismatching counts is not supported");
                    for (int i = 0; i < e.OldItems.Count; i++)
                    {
                        int lineLength;
                        // Each line is replaced from column 0 to its current length, so its line
                        // break stays; a line whose length cannot be read is skipped.
                        if (ErrorHandler.Failed(_Lines.GetLengthOfLine(e.OldStartingIndex + i, out lineLength)))
                            continue;
                        LineTextHelper.ReplaceText(_Lines, new SourceRange(new SourceCoordinates(e.OldStartingIndex + i, 0), new SourceCoordinates(e.OldStartingIndex + i, lineLength)), (string)e.NewItems[i]);
                    }
                    break;
            }
        }
    }
}
