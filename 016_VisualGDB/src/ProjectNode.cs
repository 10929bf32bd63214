/*
 * Presents a CMakeProjectModel as a Visual Studio project hierarchy and answers the shell's
 * project, persistence, configuration and source-control interfaces on its behalf. Documents are
 * resolved to item IDs through ParseCanonicalName and IsDocumentInProject, which may create items
 * on demand. They are opened through OpenItemCore and the document tracker, and OpenTextDocument
 * chains these steps to reach a text buffer. Builds requested by the model are stored in
 * pendingBuildRequest, started as solution builds of this hierarchy, and taken back once with
 * ExchangeBuildRequest. SetSite subscribes to solution update events, Close releases the info bar,
 * the model, the error tasks and that subscription, and ShowLoadStatus sets a flag during
 * unloading that stops new items from being created.
 */
using CppProjectEngine.Interfaces;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.WPF.Controls.Status;
using Dravidor.ProjectSystems.BaseTypes;
using ZalmeZa.Building;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.BuildLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using OLE = Microsoft.VisualStudio.OLE.Interop;
using VisualGDB.Backend.Subsystems.Build.CMake;

[ComVisible(true)]
internal partial class ProjectNode : ProjectHierarchy, IVsProject2, IVirtualProjectHost, IVsGetCfgProvider, IClangCodeSenseCompatibleProjectHost, IPersistFileFormat, IBuildRequestSource, IVsSccProject2, IProjectDocumentSource, IVsProject3,
    IEditableFileOwner
{
    /// <summary>
    /// The project model that this IDE project shows (a CMakeProjectModel: an Arduino, ESP-IDF,
    /// CMake... project); the commands of the project menus cast it to the kind they act on.
    /// </summary>
    public readonly CMakeProjectModel BusinessObject;
    /// <summary>
    /// Configuration provider handed out both by GetCfgProvider and as the browse object; its
    /// ConfigurationSource reads property pages from the root hierarchy item.
    /// </summary>
    public readonly ConfigProvider ConfigProvider;
    /// <summary>
    /// The thread that created the node and its dispatcher: calls from other threads are re-posted there.
    /// </summary>
    private readonly int dispatcherThreadId = Thread.CurrentThread.ManagedThreadId;
    private readonly System.Windows.Threading.Dispatcher dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
    /// <summary>
    /// Info bar currently shown in Solution Explorer for the load status; ShowLoadStatus updates or
    /// replaces it, and disposing it removes it from its host.
    /// </summary>
    private StatusBarElement statusBarElement;
    /// <summary>
    /// Listener advised for solution update events; NotifyActiveConfigChanged also calls it
    /// directly.
    /// </summary>
    private SolutionUpdateListener solutionUpdateListener;
    /// <summary>
    /// Advise cookie; zero means no subscription is active, so SetSite and Close only unadvise when
    /// it is nonzero.
    /// </summary>
    private uint solutionUpdateCookie;
    /// <summary>
    /// Manager the cookie belongs to, kept so the same instance is asked to unadvise.
    /// </summary>
    private IVsSolutionBuildManager solutionUpdateManager;
    /// <summary>
    /// Build request handed from StartBuild to whoever calls ExchangeBuildRequest or
    /// PeekBuildRequest; null when no request is pending.
    /// </summary>
    private EntryBase pendingBuildRequest;
    /// <summary>
    /// Created on the first AddErrorTask call that adds a task; it only ever receives UrlTask
    /// entries from this class.
    /// </summary>
    private TaskProvider errorTaskProvider;
    /// <summary>
    /// Manager cached by GetSccManager once a fetch returns one.
    /// </summary>
    private IVsSccManager2 sccManager;
    /// <summary>
    /// Set once GetSccManager(true) has tried to fetch the service, so later calls stop retrying
    /// even if that attempt returned null or threw.
    /// </summary>
    private bool sccManagerRequested;
    /// <summary>
    /// Guards RegisterWithSourceControl so the project registers with the manager at most once.
    /// </summary>
    private bool sccRegistered;
    /// <summary>
    /// Set by ShowLoadStatus when the model is unloading; from then on ParseCanonicalName no longer
    /// creates items for unknown paths, and nothing here clears it.
    /// </summary>
    private bool itemCreationSuspended;
    /// <summary>
    /// Directories already sent to OnQueryAddDirectories; a directory is added before the query, so
    /// each is reported at most once even if reporting fails.
    /// </summary>
    private readonly HashSet<string> reportedDirectories = new HashSet<string>();
    /// <summary>
    /// Document that IsDocumentInProject claims while SetActiveDocument with openWith runs; reset
    /// to default afterwards.
    /// </summary>
    private DocumentRef pendingActiveDocument;
    /// <summary>
    /// Backing store of CanonicalFilePaths, filled by SetDocumentPaths.
    /// </summary>
    private CanonicalDocumentPath[] canonicalFilePaths;
    /// <summary>
    /// Single context provider returned by GetItemContext for every item.
    /// </summary>
    private readonly NullServiceProvider itemContextProvider;

    /// <summary>
    /// The IDE project of a project model that the package loads itself (its project factory):
    /// the tree under the model's top node with the icons its nodes name, the model's build
    /// requests started as solution builds, and the model's host (SetAsStartupProject).
    /// </summary>
    public ProjectNode(CMakeProjectModel model, Guid projectGuid, VisualGDB.VSPackage.VisualGDBPackageCommon package)
        : base(model.CurrentConfigurationNode, HierarchyIconSet.Get(model.IconIndexType), projectGuid, model.ExportedTypes, package)
    {
        package.EditableFileManager.RegisterProject(this, true);
        // The model is linked both ways: this node keeps it as BusinessObject and becomes its
        // Host, and the model's BuildRequested event starts StartBuild.
        BusinessObject = model;
        model.Host = this;
        model.BuildRequested += StartBuild;
        // ConfigurationSource lets the provider reach the property pages of whatever root item
        // exists at the time of each access.
        ConfigProvider = new ConfigProvider(this, new ConfigurationSource(this));
        itemContextProvider = new NullServiceProvider(this);
    }

    /// <summary>
    /// Service provider that answers every QueryService with E_FAIL and a null pointer, so the
    /// shell finds no item-specific services for any item.
    /// </summary>
    private class NullServiceProvider : OLE.IServiceProvider
    {
        private readonly ProjectNode project;

        public NullServiceProvider(ProjectNode project)
        {
            this.project = project;
        }

        public int QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObj)
        {
            ppvObj = IntPtr.Zero;
            return VSConstants.E_FAIL;
        }
    }

    /// <summary>
    /// Shows the model's load status as an info bar in Solution Explorer, reusing the existing bar
    /// when it can. A null status removes any bar and shows none. Failures inside the try block,
    /// including a missing UI shell, are logged rather than passed to the caller.
    /// </summary>
    public void ShowLoadStatus()
    {
        // Set before the thread check so the flag takes effect at once, even when the UI work is
        // re-posted to the dispatcher thread.
        if (BusinessObject.LoadState.IsUnloading)
            itemCreationSuspended = true;

        if (dispatcherThreadId != Thread.CurrentThread.ManagedThreadId)
        {
            dispatcher.BeginInvoke(new Action(ShowLoadStatus), new object[0]);
            return;
        }

        try
        {
            Dravidor.GUI.WPF.Basics.BasicStatusMessage status = BusinessObject.LoadState.Status;
            // TrySetStatus only fails on a null status; then the old bar is disposed and, since
            // status is null, nothing new is created.
            if (statusBarElement != null && statusBarElement.TrySetStatus(status))
                return;

            if (statusBarElement != null)
            {
                statusBarElement.Dispose();
                statusBarElement = null;
            }

            if (status != null)
            {
                IVsUIShell uiShell = GetService2<SVsUIShell, IVsUIShell>();
                if (uiShell == null)
                    throw new Exception("Missing UI shell service");

                Guid ToolWindowCLSID = VSConstants.StandardToolWindows.SolutionExplorer;
                IVsWindowFrame window;

                // The info bar host of the first Solution Explorer frame is used; if the frame,
                // the property or the host is missing, no bar is shown.
                uiShell.FindToolWindow((uint)__VSFINDTOOLWIN.FTW_fFindFirst, ref ToolWindowCLSID, out window);
                object host;
                if (window != null && ErrorHandler.Succeeded(window.GetProperty((int)__VSFPROPID7.VSFPROPID_InfoBarHost, out host)) && host != null)
                {
                    // AddInfoBar and RemoveInfoBar are looked up by reflection on the host's
                    // runtime type and both must exist. The remove method is captured in the
                    // element's dispose callback, so disposing the element takes the bar off the
                    // host.
                    System.Reflection.MethodInfo methodInfo = host.GetType().GetMethod("AddInfoBar");
                    System.Reflection.MethodInfo removeMethod = host.GetType().GetMethod("RemoveInfoBar");
                    if (methodInfo != null && removeMethod != null)
                    {
                        statusBarElement = new StatusBarElement(status, new Action<IVsUIElement>(element => removeMethod.Invoke(host, new object[1] { element })));
                        methodInfo.Invoke(host, new object[1] { statusBarElement });
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Diagnostics2.Log.Error(ex, "failed to create a project load status bar");
        }
    }

    /// <summary>
    /// Asks the project document tracker whether a file add, rename or remove may go ahead and
    /// returns a disposable that sends the matching OnAfter notification only when disposed. A null
    /// result means no tracker, no files, an operation kind not handled here, or a logged failure.
    /// A refusal throws OperationCanceledException.
    /// </summary>
    private IDisposable BeginSccOperation(OperationWithCustomAutosave request)
    {
        try
        {
            IVsTrackProjectDocuments2 tracker = GetService2<SVsTrackProjectDocuments, IVsTrackProjectDocuments2>();
            if (tracker == null)
                return null;

            if (request.Files == null || request.Files.Length == 0)
                return null;

            int fileCount = request.Files.Length;

            // Each file's directory is reported first; ReportDirectoryToScc skips directories it
            // has reported before.
            foreach (string item in request.Files)
                ReportDirectoryToScc(item, tracker);

            switch (request.Operation)
            {
                case FileOperationKind.Add:
                    {
                        // Only the first query result is checked, even when several files are
                        // queried.
                        VSQUERYADDFILERESULTS[] addResults = new VSQUERYADDFILERESULTS[1];
                        if (ErrorHandler.Failed(tracker.OnQueryAddFiles(this, fileCount, request.Files, new VSQUERYADDFILEFLAGS[fileCount], addResults, null)) || addResults[0] != VSQUERYADDFILERESULTS.VSQUERYADDFILERESULTS_AddOK)
                            throw new OperationCanceledException("Source Control Logic does not allow adding this file");

                        return new ActionDisposable(() => tracker.OnAfterAddFiles(this, fileCount, request.Files));
                    }
                case FileOperationKind.Rename:
                    {
                        int pfRenameCanRename;
                        // A rejected rename can be overridden: unless the saved setting says to
                        // ignore such errors, the user is asked to proceed, and declining throws.
                        // Ticking the checkbox saves the setting, so later rejections proceed
                        // without asking.
                        if (ErrorHandler.Failed(tracker.OnQueryRenameFile(this, request.OldFile(), request.NewFile, VSRENAMEFILEFLAGS.VSRENAMEFILEFLAGS_NoFlags, out pfRenameCanRename)) || pfRenameCanRename == 0)
                        {
                            if (!AppHost.ActionRunner.Settings.Common.Other.IgnoreSourceControlRenamingErrors)
                            {
                                var ignoreFurtherErrors = false;
                                if (!Dialogs2.ConfirmWithCheckBox("Visual Studio's Source Control logic rejected renaming of " + Path.GetFileName(request.OldFile()) + ". Do you want to proceed renaming it anyway?", "Ignore further source control errors", ref ignoreFurtherErrors, CommonMessageBoxImageType.Warning))
                                    throw new OperationCanceledException("Source Control Logic does not allow renaming this file");

                                if (ignoreFurtherErrors)
                                {
                                    AppHost.ActionRunner.Settings.Common.Other.IgnoreSourceControlRenamingErrors = true;
                                    AppHost.ActionRunner.Settings.Save();
                                }
                            }
                        }

                        // Sent on disposal with the same old and new names, whether the tracker
                        // approved the rename or the user overrode it.
                        return new ActionDisposable(() => tracker.OnAfterRenameFile(this, request.OldFile(), request.NewFile, VSRENAMEFILEFLAGS.VSRENAMEFILEFLAGS_NoFlags));
                    }
                case FileOperationKind.Remove:
                    {
                        VSQUERYREMOVEFILERESULTS[] removeResults = new VSQUERYREMOVEFILERESULTS[1];
                        if (ErrorHandler.Failed(tracker.OnQueryRemoveFiles(this, fileCount, request.Files, new VSQUERYREMOVEFILEFLAGS[fileCount], removeResults, null)) || removeResults[0] != VSQUERYREMOVEFILERESULTS.VSQUERYREMOVEFILERESULTS_RemoveOK)
                            throw new OperationCanceledException("Source Control Logic does not allow removing this file");

                        return new ActionDisposable(() => tracker.OnAfterRemoveFiles(this, fileCount, request.Files, new VSREMOVEFILEFLAGS[fileCount]));
                    }
            }
        }
        catch (OperationCanceledException)
        {
            // Refusals must reach the caller; only other exceptions are logged and turned into a
            // null result.
            throw;
        }
        catch (Exception ex)
        {
            Diagnostics2.Log.Error(ex, "failed to request an SCC-related operation");
        }

        return null;
    }

    /// <summary>
    /// Reports the directory of path to the tracker once; a null path or a path without a directory
    /// part is ignored. For C:\src\a.c and later C:\src\b.c both map to C:\src, so only the first
    /// call queries the tracker. Without a tracker argument the service is fetched here.
    /// </summary>
    private void ReportDirectoryToScc(string path, IVsTrackProjectDocuments2 tracker = null)
    {
        if (path == null)
            return;

        string text = Path.GetDirectoryName(path);
        if (text == null || reportedDirectories.Contains(text))
            return;

        reportedDirectories.Add(text);
        try
        {
            if (tracker == null)
                tracker = GetService2<SVsTrackProjectDocuments, IVsTrackProjectDocuments2>();

            if (tracker != null)
            {
                string[] directories = new string[1] { text };
                VSQUERYADDDIRECTORYRESULTS[] addResults = new VSQUERYADDDIRECTORYRESULTS[1];
                // OnAfterAddDirectories is sent only when the query succeeds and returns AddOK.
                if (!ErrorHandler.Failed(tracker.OnQueryAddDirectories(this, directories.Length, directories, new VSQUERYADDDIRECTORYFLAGS[directories.Length], addResults, null)) && addResults[0] == VSQUERYADDDIRECTORYRESULTS.VSQUERYADDDIRECTORYRESULTS_AddOK)
                    tracker.OnAfterAddDirectories(this, directories.Length, directories);
            }
        }
        catch (Exception ex)
        {
            Diagnostics2.Log.Error(ex, "failed to report directory (" + text + ") to SCC");
        }
    }

    /// <summary>
    /// Takes the pending build request and clears it atomically, so of two concurrent callers only
    /// one receives it; returns null when none is pending.
    /// </summary>
    public EntryBase ExchangeBuildRequest()
    {
        return Interlocked.Exchange(ref pendingBuildRequest, null);
    }

    /// <summary>
    /// Reads the pending request without clearing it.
    /// </summary>
    public EntryBase PeekBuildRequest()
    {
        return pendingBuildRequest;
    }

    /// <summary>
    /// Maps the model's build type to solution build flags and starts an update of this single
    /// hierarchy, with Rebuild becoming CLEAN together with BUILD. An unknown type throws before
    /// anything is stored.
    /// </summary>
    private void StartBuild(object sender, EntryBase request)
    {
        IVsSolutionBuildManager2 buildManager = GetService2<SVsSolutionBuildManager, IVsSolutionBuildManager2>();
        VSSOLNBUILDUPDATEFLAGS vSSOLNBUILDUPDATEFLAGS = VSSOLNBUILDUPDATEFLAGS.SBF_OPERATION_NONE;
        switch (request.m_Type)
        {
            case VirtualProjectBuildType.Build:
                vSSOLNBUILDUPDATEFLAGS = VSSOLNBUILDUPDATEFLAGS.SBF_OPERATION_BUILD;
                break;
            case VirtualProjectBuildType.Clean:
                vSSOLNBUILDUPDATEFLAGS = VSSOLNBUILDUPDATEFLAGS.SBF_OPERATION_CLEAN;
                break;
            case VirtualProjectBuildType.Rebuild:
                vSSOLNBUILDUPDATEFLAGS = VSSOLNBUILDUPDATEFLAGS.SBF_OPERATION_CLEAN | VSSOLNBUILDUPDATEFLAGS.SBF_OPERATION_BUILD;
                break;
            default:
                throw new Exception("Invalid build type requested");
        }

        try
        {
            // The request is stored before the update starts so it is available while the build
            // runs; if starting fails it is cleared and the exception is passed on.
            pendingBuildRequest = request;
            ErrorHandler.ThrowOnFailure(buildManager.StartUpdateProjectConfigurations(1u, new IVsHierarchy[1] { this }, (uint)vSSOLNBUILDUPDATEFLAGS, 0));
        }
        catch
        {
            pendingBuildRequest = null;
            throw;
        }
    }

    /// <summary>
    /// Saves the project file through the solution using its document cookie; if the solution
    /// reports failure, Save is called directly with fRemember set.
    /// </summary>
    public void SaveProjectElement()
    {
        var itemId = documentTracker.GetDocumentCookie(BusinessObject.ProjectFilePath);
        IVsSolution iVsSolution = (IVsSolution)serviceProvider.GetService(typeof(SVsSolution));
        if (ErrorHandler.Failed(iVsSolution.SaveSolutionElement(0u, this, itemId)))
            Save(BusinessObject.ProjectFilePath, 1, 0u);
    }

    /// <summary>
    /// Treats any path containing :// as remote and null as not remote; C:\src\a.c is local.
    /// </summary>
    private static bool IsRemotePath(string path)
    {
        return path?.Contains("://") ?? false;
    }

    /// <summary>
    /// Adds an error list task only for messages whose file is a remote path and returns whether a
    /// task was added; every other message returns false untouched.
    /// </summary>
    public bool AddErrorTask(BuildMessage message, VSTASKPRIORITY priority)
    {
        if (!IsRemotePath(message.Location.sFile))
            return false;

        if (errorTaskProvider == null)
            errorTaskProvider = new TaskProvider(package);

        errorTaskProvider.Tasks.Add(new UrlTask(this, message));
        return true;
    }

    /// <summary>
    /// Removes only UrlTask entries and leaves other tasks. Refresh is suspended during the loop
    /// and resumed in finally even if removal throws.
    /// </summary>
    public void ClearErrorTasks()
    {
        if (errorTaskProvider == null)
            return;

        try
        {
            errorTaskProvider.SuspendRefresh();
            for (int i = 0; i < errorTaskProvider.Tasks.Count; i++)
            {
                if (errorTaskProvider.Tasks[i] is UrlTask)
                    errorTaskProvider.Tasks.RemoveAt(i--);
            }
        }
        finally
        {
            errorTaskProvider.ResumeRefresh();
        }
    }

    public void ReportProjectDirectory()
    {
        // Rebuilds the tree from the model's current configuration node.
        ReplaceRootNode(BusinessObject.CurrentConfigurationNode);
    }

    protected override Type ProjectType
    {
        get
        {
            return BusinessObject?.PropertiesDesignerType;
        }
    }

    /// <summary>
    /// For this one property ID the GUID comes from the model's properties designer editor; every
    /// other property goes to the base hierarchy.
    /// </summary>
    public override int GetGuidProperty(uint itemid, int propid, out Guid pguid)
    {
        if (propid == -2059)
        {
            pguid = BusinessObject.GetPropertiesDesignerEditor();
            return 0;
        }

        return base.GetGuidProperty(itemid, propid, out pguid);
    }

    /// <summary>
    /// Caption and ProjectDir both derive from the project file path; for C:\p\Foo.proj the caption
    /// is Foo and the directory C:\p. The automation object is created anew for each request, and
    /// unlisted properties yield null.
    /// </summary>
    protected override object GetCustomProperty(__VSHPROPID propId)
    {
        switch (propId)
        {
            case __VSHPROPID.VSHPROPID_ExtObject:
                return new ProjectAutomation(GetService2<EnvDTE.DTE, EnvDTE.DTE>(), this);
            case __VSHPROPID.VSHPROPID_BrowseObject:
                return ConfigProvider;
            case __VSHPROPID.VSHPROPID_Caption:
                return Path.GetFileNameWithoutExtension(BusinessObject.ProjectFilePath);
            case __VSHPROPID.VSHPROPID_ProjectDir:
                return Path.GetDirectoryName(BusinessObject.ProjectFilePath);
            default:
                return null;
        }
    }

    /// <summary>
    /// Resolves a moniker in three steps: a name ParseCanonicalName accepts (standard priority), a
    /// path the remote file access manager handles (non-member priority), or the document
    /// SetActiveDocument is opening. Each match sets pfFound to 1 and an item ID. Because
    /// ParseCanonicalName creates items for unknown local paths unless creation is suspended, local
    /// files can be found in the first step even when they were not in the tree.
    /// </summary>
    public int IsDocumentInProject(string pszMkDocument, out int pfFound, VSDOCUMENTPRIORITY[] pdwPriority, out uint pitemid)
    {
        pfFound = 0;
        pitemid = 0u;
        try
        {
            // The path is normalized first so later comparisons and the logged value use the
            // normalized form.
            NormalizeUncPath(ref pszMkDocument);
            if (ErrorHandler.Succeeded(ParseCanonicalName(pszMkDocument, out pitemid)))
            {
                pfFound = 1;
                if (pdwPriority != null && pdwPriority.Length != 0)
                    pdwPriority[0] = VSDOCUMENTPRIORITY.DP_Standard;

                return 0;
            }

            // Reached for remote paths ParseCanonicalName did not resolve, such as while item
            // creation is suspended; such documents still get item IDs but rank as non-members.
            if (BusinessObject.RemoteFileAccessManager?.Handles(pszMkDocument) ?? false)
            {
                pfFound = 1;
                pitemid = GetOrAddItemId(new DocumentRef(pszMkDocument, DocumentKind.Remote));

                if (pdwPriority != null && pdwPriority.Length != 0)
                    pdwPriority[0] = VSDOCUMENTPRIORITY.DP_NonMember;

                return 0;
            }

            // Matches only during SetActiveDocument, which sets and clears this field around the
            // open call.
            if (pendingActiveDocument.Path == pszMkDocument)
            {
                pfFound = 1;
                pitemid = GetOrAddItemId(pendingActiveDocument);
                return 0;
            }

            return pfFound = 0;
        }
        finally
        {
            // The result is logged only while debug logging is active; being in finally, it is
            // also logged when an exception leaves the method.
            if (Diagnostics2.DebugLog != null)
                Diagnostics2.Log.Info($"IsDocumentInProject(\"{BusinessObject.ProjectFilePath}\", \"{pszMkDocument}\") -> {pfFound}/{pdwPriority?.FirstOrDefault()}/{pitemid}");
        }
    }

    /// <summary>
    /// Tree nodes take precedence; for item IDs without a node the registered document name is
    /// used, and E_INVALIDARG is returned only when neither gives a path.
    /// </summary>
    public int GetMkDocument(uint itemid, out string pbstrMkDocument)
    {
        return (pbstrMkDocument = GetNodeById(itemid, false)?.GetCanonicalName().Path) != null || (pbstrMkDocument = GetItemName(itemid).Path) != null ? 0 : VSConstants.E_INVALIDARG;
    }

    public int OpenItem(uint itemid, ref Guid LOGICAL_VIEW, IntPtr punkDocDataExisting, out IVsWindowFrame ppWindowFrame)
    {
        return OpenItemCore(itemid, ref LOGICAL_VIEW, punkDocDataExisting, ItemOpener.WindowShowMode.Activate, out ppWindowFrame);
    }

    /// <summary>
    /// Opens an item through the document tracker. Items without a tree node are opened from their
    /// registered document name; tree nodes must name a local or remote document. Otherwise
    /// ppWindowFrame is null and E_INVALIDARG is returned.
    /// </summary>
    internal int OpenItemCore(uint itemId, ref Guid LOGICAL_VIEW, IntPtr punkDocDataExisting, ItemOpener.WindowShowMode showBehavior, out IVsWindowFrame ppWindowFrame, ItemOpener.EditorOptions find = null)
    {
        AnalysisResult node = GetNodeById(itemId, false);
        if (node == null)
        {
            DocumentRef document = GetItemName(itemId);
            if (document.Path != null)
            {
                ppWindowFrame = documentTracker.OpenDocument(new HierarchyNode2(this, itemId), document, showBehavior, false, LOGICAL_VIEW, find);
                return 0;
            }

            ppWindowFrame = null;
            return VSConstants.E_INVALIDARG;
        }

        DocumentRef itemDocument = node.GetCanonicalName();
        if (itemDocument.Kind != DocumentKind.Local && itemDocument.Kind != DocumentKind.Remote)
        {
            ppWindowFrame = null;
            return VSConstants.E_INVALIDARG;
        }

        ppWindowFrame = documentTracker.OpenDocument(new HierarchyNode2(this, itemId), itemDocument, showBehavior, false, LOGICAL_VIEW, find);
        return 0;
    }

    /// <summary>
    /// Every item shares one provider that offers no services.
    /// </summary>
    public int GetItemContext(uint itemid, out OLE.IServiceProvider ppSP)
    {
        ppSP = itemContextProvider;
        return 0;
    }

    /// <summary>
    /// Always throws, so the shell cannot name new items through this project.
    /// </summary>
    public int GenerateUniqueItemName(uint itemidLoc, string pszExt, string pszSuggestedRoot, out string pbstrItemName)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Always throws, so items cannot be added through this interface.
    /// </summary>
    public int AddItem(uint itemidLoc, VSADDITEMOPERATION dwAddItemOperation, string pszItemName, uint cFilesToOpen, string[] rgpszFilesToOpen, IntPtr hwndDlgOwner, VSADDRESULT[] pResult)
    {
        throw new NotSupportedException();
    }

    public int GetCfgProvider(out IVsCfgProvider ppCfgProvider)
    {
        ppCfgProvider = ConfigProvider;
        return 0;
    }

    /// <summary>
    /// A new reference to the root item is returned on every read.
    /// </summary>
    public override HierarchyNode2 ActiveItemReference
    {
        get
        {
            return new HierarchyNode2
            {
                Owner = this,
                Index = RootItemId
            };
        }
    }

    /// <summary>
    /// The model itself when it implements the CodeSense project interface, otherwise the project
    /// the model exposes as a host, otherwise null.
    /// </summary>
    IClangCodeSenseCompatibleProject IClangCodeSenseCompatibleProjectHost.Project
    {
        get
        {
            return (BusinessObject as IClangCodeSenseCompatibleProject) ?? (BusinessObject as IClangCodeSenseCompatibleProjectHost)?.Project;
        }
    }

    /// <summary>
    /// After the base site is set, subscribes to solution update events; an earlier subscription is
    /// unadvised first, so re-siting leaves only one active. Passing null only updates the base
    /// site.
    /// </summary>
    public override int SetSite(OLE.IServiceProvider psp)
    {
        int result = base.SetSite(psp);
        if (psp != null)
        {
            IVsSolutionBuildManager iVsSolutionBuildManager = GetService2<SVsSolutionBuildManager, IVsSolutionBuildManager>();
            if (iVsSolutionBuildManager != null)
            {
                if (solutionUpdateCookie != 0)
                    solutionUpdateManager.UnadviseUpdateSolutionEvents(solutionUpdateCookie);
                solutionUpdateListener = new SolutionUpdateListener(iVsSolutionBuildManager);
                iVsSolutionBuildManager.AdviseUpdateSolutionEvents(solutionUpdateListener, out solutionUpdateCookie);
                solutionUpdateManager = iVsSolutionBuildManager;
            }
        }

        return result;
    }

    /// <summary>
    /// 关闭项目。
    /// </summary>
    public override int Close()
    {
        // The status bar is removed before BusinessObject is disposed, and the error tasks are cleared before
        // the provider is disposed, so nothing stays in the shell after the base close.
        if (statusBarElement != null)
        {
            statusBarElement.Dispose();
            statusBarElement = null;
        }

        ((IDisposable)BusinessObject).Dispose();
        // Tasks are cleared with refresh suspended so the list updates once before the provider is
        // disposed.
        if (errorTaskProvider != null)
        {
            errorTaskProvider.SuspendRefresh();
            errorTaskProvider.Tasks.Clear();
            errorTaskProvider.ResumeRefresh();
            errorTaskProvider.Dispose();
            errorTaskProvider = null;
        }

        package.EditableFileManager.RegisterProject(this, false);
        // The cookie is reset to zero so a second Close does not unadvise again.
        if (solutionUpdateCookie != 0)
        {
            solutionUpdateManager.UnadviseUpdateSolutionEvents(solutionUpdateCookie);
            solutionUpdateCookie = 0;
        }
        return base.Close();
    }

    /// <summary>
    /// The project GUID passed to the constructor serves as the class ID.
    /// </summary>
    public int GetClassID(out Guid pClassID)
    {
        pClassID = projectGuid;
        return 0;
    }

    /// <summary>
    /// Holds the model's dirty state as reported by the loader.
    /// </summary>
    public bool IsPersistent => (BusinessObject as IVirtualProjectPathLoader)?.IsDirty() ?? false;

    public override IRemoteFileAccessManager RemoteFileAccessManager => BusinessObject.RemoteFileAccessManager;

    /// <summary>
    /// Read through AppHost.Invoke, which runs GetSolutionFilePath; throws if the solution info
    /// cannot be read.
    /// </summary>
    public string SolutionFilePath => AppHost.Invoke<string>(GetSolutionFilePath);

    int IPersistFileFormat.IsDirty(out int pfIsDirty)
    {
        // Dirty state simply mirrors IsPersistent. A project that is not an IVirtualProjectPathLoader is never reported as
        // dirty.
        pfIsDirty = (IsPersistent ? 1 : 0);
        return 0;
    }

    /// <summary>
    /// No setup is done for a new project; always succeeds.
    /// </summary>
    public int InitNew(uint pszFilename)
    {
        return 0;
    }

    /// <summary>
    /// 加载项目文件
    /// </summary>
    public int Load(string pszFilename, uint grfMode, int fReadOnly)
    {
        // The loader receives the path before source control registration; models that are not
        // loaders skip preparation, and the result is always S_OK.
        var loader = BusinessObject as IVirtualProjectPathLoader;
        loader?.PrepareToLoadFile(pszFilename);
        RegisterWithSourceControl();
        return 0;
    }

    /// <summary>
    /// Registers once, and only when the model supplies SCC information. Without a manager nothing
    /// happens and a later call tries again; failures are logged.
    /// </summary>
    private void RegisterWithSourceControl()
    {
        SccInformation sccInfo = (BusinessObject as ISourceControlledProject)?.GetSccInformation();
        if (sccInfo == null || sccRegistered)
            return;

        try
        {
            // Passing false leaves sccManagerRequested unset, so a null result here does not stop
            // GetStateIcon from fetching the manager later.
            IVsSccManager2 manager = GetSccManager(value: false);
            if (manager != null)
            {
                ErrorHandler.ThrowOnFailure(manager.RegisterSccProject(this, sccInfo.ProjectName,
                    sccInfo.AuxPath, sccInfo.LocalPath, sccInfo.Provider));
                sccRegistered = true;
            }
        }
        catch (Exception ex)
        {
            Diagnostics2.Log.Error(ex, "failed to register project with Source Control");
        }
    }

    //真正的保存方法
    public int Save(string pszFilename, int fRemember, uint nFormatIndex)
    {
        // Returns not-implemented for models that cannot save; a nonzero fRemember tells the
        // loader to remember the new path.
        IVirtualProjectPathLoader loader = BusinessObject as IVirtualProjectPathLoader;
        if (loader == null)
            return ResultNotImplemented;

        loader.Save(pszFilename, fRemember != 0);
        return 0;
    }

    public int SaveCompleted(string pszFilename)
    {
        return 0;
    }

    public int GetCurFile(out string ppszFilename, out uint pnFormatIndex)
    {
        // The current file is always the model's project file, in format 0.
        ppszFilename = BusinessObject.ProjectFilePath;
        pnFormatIndex = 0u;
        return 0;
    }

    public int GetFormatList(out string ppszFormatList)
    {
        ppszFormatList = "";
        return 0;
    }

    public int RemoveItem(uint grfFlags, uint itemid, out int Cancel)
    {
        // Removal is always refused with a failure result and Cancel 0.
        Cancel = 0;
        return ResultFailure;
    }

    /// <summary>
    /// The root item reopens the project file itself in the requested editor. Other items get
    /// editor options only when an editor type or physical view was given, so a default request
    /// uses the tracker's default choice.
    /// </summary>
    public int ReopenItem(uint itemid, ref Guid rguidEditorType, string pszPhysicalView, ref Guid rguidLogicalView, IntPtr punkDocDataExisting, out IVsWindowFrame ppWindowFrame)
    {
        if (itemid == RootItemId)
        {
            OpenDocumentEditor(BusinessObject.ProjectFilePath, 0u, ref rguidEditorType, pszPhysicalView, ref rguidLogicalView, punkDocDataExisting, out ppWindowFrame);
            return 0;
        }

        ItemOpener.EditorOptions find = null;
        if (rguidEditorType != default(Guid) || pszPhysicalView != null)
            find = new ItemOpener.EditorOptions
            {
                EditorType = rguidEditorType,
                PhysicalView = pszPhysicalView
            };

        return OpenItemCore(itemid, ref rguidLogicalView, punkDocDataExisting, ItemOpener.WindowShowMode.Activate, out ppWindowFrame, find);
    }

    /// <summary>
    /// The open step is passed as a callback to the editable file manager, keyed by the document's
    /// path.
    /// </summary>
    public EditableDocumentHandle GetEditableDocument(DocumentRef document, bool bDisableEditing)
    {
        return package.EditableFileManager.GetDocument(ToDocumentPath(document), () => OpenTextDocument(document, bDisableEditing));
    }

    /// <summary>
    /// The text callback returns null for documents open in the tracker and reads the rest; the
    /// third callback reports whether the document is open.
    /// </summary>
    public EditableTextHandle GetEditableText(DocumentRef document)
    {
        return package.EditableFileManager.GetEditableText(ToDocumentPath(document), () => documentTracker.IsOpen(document.Path) ? null : ReadDocumentText(document), () => documentTracker.IsOpen(document.Path));
    }

    public string ReadDocumentText(DocumentRef document)
    {
        try
        {
            // Text held by the document tracker is preferred. Any exception there is swallowed and
            // the file is read instead.
            string text = documentTracker.ReadDocumentText(document);
            if (text != null)
                return text;
        }
        catch
        {
        }

        // Local files are read from disk; remote ones need RemoteFileAccessManager and throw
        // without it.
        if (document.Kind == DocumentKind.Local)
            return File.ReadAllText(document.Path);

        if (RemoteFileAccessManager == null)
            throw new Exception("No remote file access manager to read " + document.Path);

        // A remote file is downloaded to the temporary file and read from there. The file is disposed
        // after the read.
        using (AppHost.TemporaryFile tempFile = AppHost.CreateTemporaryFile())
        {
            RemoteFileAccessManager.DownloadFile(document.Path, tempFile.Path);
            return File.ReadAllText(tempFile.Path);
        }
    }

    /// <summary>
    /// Saves matching open documents. With a func, entries whose item ID has no tree node are
    /// excluded, and func is called only for the rest.
    /// </summary>
    public void ForEachDocument(Func<AnalysisResult, bool> func)
    {
        // A null func selects every open entry. The ToArray snapshot is needed because saving can
        // change the open documents while the loop runs.
        foreach (var pair in documentTracker.OpenDocuments.Select(entry => new { Context = entry, Item = GetNodeById(entry.ItemId, false) })
            .Where(candidate => func == null || (candidate.Item != null && func(candidate.Item))).ToArray())
        {
            // Entries without a document cookie are skipped.
            if (pair.Context.Cookie != 0)
                documentTracker.SaveDocument(this, pair.Context);
        }
    }

    /// <summary>
    /// 使用Microsoft Visual Studio打开文件
    /// </summary>
    public void SetActiveDocument(DocumentRef file, bool openWith)
    {
        // With openWith the document is visible to IsDocumentInProject only while the open call
        // runs; finally resets the field even when opening throws.
        try
        {
            if (openWith)
                pendingActiveDocument = file;

            //根据传进来的文件路径打开一个Window
            DocumentOpener.OpenDocumentAtSpan(serviceProvider, file.Path, null);
        }
        finally
        {
            pendingActiveDocument = default(DocumentRef);
        }
    }

    /// <summary>
    /// Forwards each changed glyph; the arrays are indexed up to cResources, so each must hold at
    /// least that many entries.
    /// </summary>
    public int SccGlyphChanged(int cResources, uint[] rgpszFullPaths, VsStateIcon[] rgdwSccStatus, uint[] pdwSccStatus)
    {
        for (int i = 0; i < cResources; i++)
            RaiseIconChanged(rgpszFullPaths[i], rgdwSccStatus[i], pdwSccStatus[i]);

        return 0;
    }

    /// <summary>
    /// Returns the cached manager or fetches it. After a call with value true the fetch is never
    /// tried again, so if that attempt failed the manager stays null; with value false a null
    /// result is retried next time. Exceptions are logged.
    /// </summary>
    private IVsSccManager2 GetSccManager(bool value)
    {
        if (sccManager == null && !sccManagerRequested)
        {
            try
            {
                if (value)
                    sccManagerRequested = true;

                sccManager = GetService2<SVsSccManager, IVsSccManager2>();
            }
            catch (Exception ex)
            {
                Diagnostics2.Log.Error(ex, "failed to get an instance of SVsSccManager");
            }
        }

        return sccManager;
    }

    /// <summary>
    /// Only local files get source control glyphs, and a missing manager or failed query gives no
    /// icon. The file's directory is reported and the node's state refreshed before asking for the
    /// glyph of that single path.
    /// </summary>
    protected override VsStateIcon GetStateIcon(AnalysisResult node)
    {
        IVsSccManager2 manager = GetSccManager(true);
        if (manager == null)
            return VsStateIcon.STATEICON_NOSTATEICON;

        DocumentRef file = node.GetCanonicalName();
        if (file.Kind != DocumentKind.Local)
            return VsStateIcon.STATEICON_NOSTATEICON;

        this.ReportDirectoryToScc(file.Path);
        node.UpdateState();
        VsStateIcon[] icons = new VsStateIcon[1];
        uint[] sccStatus = new uint[1];
        if (ErrorHandler.Succeeded(manager.GetSccGlyph(1, new string[1] { file.Path }, icons, sccStatus)))
            return icons[0];

        return VsStateIcon.STATEICON_NOSTATEICON;
    }

    /// <summary>
    /// Stores the location sent by the SCC provider as the model's SCC information; always returns
    /// S_OK.
    /// </summary>
    public int SetSccLocation(string pszProjectName, string pszAuxProjPath, string pszLocalPath, string pszProvider)
    {
        Diagnostics2.Log.Info("SetSccLocation(" + pszProjectName + ", " + pszAuxProjPath + ", " + pszLocalPath + ", " + pszProvider + ")");
        // The model converts to ISourceControlledProject directly; the null check covers a null
        // BusinessObject.
        ISourceControlledProject sccProject = BusinessObject;
        if (sccProject != null)
        {
            SccInformation sccInfo = new SccInformation
            {
                ProjectName = pszProjectName,
                AuxPath = pszAuxProjPath,
                LocalPath = pszLocalPath,
                Provider = pszProvider
            };
            sccProject.SetSccInformation(sccInfo);
        }

        return 0;
    }

    /// <summary>
    /// Local items return their single path with one zero flag; other items return empty counted
    /// arrays. Only the first slot of each output array is written, and the buffers come from
    /// CoTaskMem through CalStringMarshaller.
    /// </summary>
    public int GetSccFiles(uint itemid, CALPOLESTR[] pCalpolestrFiles, CADWORD[] pCadwordFlags)
    {
        DocumentRef? document = GetNodeById(itemid, false)?.GetCanonicalName();
        if (document.HasValue && document.GetValueOrDefault().Kind == DocumentKind.Local)
        {
            pCalpolestrFiles[0] = CalStringMarshaller.ToCalPolyString(new string[1] { document.Value.Path });
            pCadwordFlags[0] = CalStringMarshaller.ToCalDword(new tagVsSccFilesFlags[1]);
        }
        else
        {
            pCalpolestrFiles[0] = CalStringMarshaller.ToCalPolyString(null);
            pCadwordFlags[0] = CalStringMarshaller.ToCalDword(null);
        }

        return 0;
    }

    public int GetSccSpecialFiles(uint itemid, string pszSccFile, CALPOLESTR[] pCalpolestrFiles, CADWORD[] pCadwordFlags)
    {
        // Special files are not provided.
        return ResultNotImplemented;
    }

    /// <summary>
    /// Maps a path to an item ID, creating one when unknown unless item creation is suspended.
    /// Local paths are always eligible, remote paths only when the remote file access manager
    /// handles them. An unknown C:\src\a.c gets a new local item; an unhandled remote path, or any
    /// unknown path after unloading began, fails.
    /// </summary>
    public override int ParseCanonicalName(string name, out uint item)
    {
        if (name == null)
        {
            item = 0;
            return ResultFailure;
        }

        item = GetItemIdByPath(name);
        if (item != 0)
            return 0;

        if (!itemCreationSuspended)
        {
            bool isRemote = IsRemotePath(name);
            if (!isRemote || (BusinessObject.RemoteFileAccessManager?.Handles(name) ?? false))
                item = GetOrAddItemId(new DocumentRef(name, isRemote ? DocumentKind.Remote : DocumentKind.Local));
        }

        if (item == 0)
            return ResultFailure;

        return 0;
    }

    public int AddItemWithSpecific(uint itemidLoc, VSADDITEMOPERATION dwAddItemOperation, string pszItemName, uint cFilesToOpen, string[] rgpszFilesToOpen, IntPtr hwndDlgOwner, uint dwFile2Add, ref Guid rguidEditorType, string pszPhysicalView, ref Guid rguidLogicalView, VSADDRESULT[] pResult)
    {
        throw new UnimplementedException();
    }

    public int OpenItemWithSpecific(uint itemid, uint dwPriority, ref Guid rguidEditorType, string pszPhysicalView, ref Guid rguidLogicalView, IntPtr punkDocDataExisting, out IVsWindowFrame ppWindowFrame)
    {
        // The priority, editor type and view are always packed into editor options, unlike
        // ReopenItem, which passes them only when set.
        return OpenItemCore(itemid, ref rguidLogicalView, punkDocDataExisting, ItemOpener.WindowShowMode.Activate, out ppWindowFrame, new ItemOpener.EditorOptions
        {
            Flags = dwPriority,
            EditorType = rguidEditorType,
            PhysicalView = pszPhysicalView
        });
    }

    /// <summary>
    /// The only transfer accepted is to the same path for an item already known; anything else is
    /// logged and throws.
    /// </summary>
    public int TransferItem(string pszOldMkDocument, string pszNewMkDocument, IVsWindowFrame pFrame)
    {
        if (pszOldMkDocument == pszNewMkDocument && GetItemIdByPath(pszOldMkDocument) != 0u)
            return 0;

        Diagnostics2.Log.Info("Unsupported TransferItem(" + pszOldMkDocument + " => " + pszNewMkDocument + ")");
        throw new UnimplementedException();
    }

    /// <summary>
    /// Opens without activating the window and wraps the tracked document as a handle.
    /// </summary>
    public IDocumentHandle GetDocumentBuffer(DocumentRef document)
    {
        return OpenTextDocument(document, OpenReadOnly: true).AsDocumentHandle();
    }

    /// <summary>
    /// Shows the changed item in the tree, passing whether the change is a rename.
    /// </summary>
    public void ApplyPendingChange(ProjectChange change)
    {
        ExpandAndActivate(change.Item, change.Rename);
    }

    /// <summary>
    /// Asks the user only when the solution's startup project can be read and is another hierarchy;
    /// on yes this project is set, and a failure there throws.
    /// </summary>
    public void SetAsStartupProject()
    {
        IVsSolutionBuildManager buildManager = GetService2<SVsSolutionBuildManager, IVsSolutionBuildManager>();
        if (ErrorHandler.Succeeded(buildManager.get_StartupProject(out var ppHierProject)) && ppHierProject != this && ErrorReporter.AskYesNo(
            "Do you also want to set " + Path.GetFileNameWithoutExtension(BusinessObject.ProjectFilePath) + " as a startup project on the solution level?"))
            ErrorHandler.ThrowOnFailure(buildManager.set_StartupProject(this));
    }

    /// <summary>
    /// Only the third DocumentPath argument differs: false for local documents and true for every
    /// other kind.
    /// </summary>
    internal static DocumentPath ToDocumentPath(DocumentRef document)
    {
        if (document.Kind == DocumentKind.Local)
            return new DocumentPath(document.Path, null, false);

        return new DocumentPath(document.Path, null, true);
    }

    /// <summary>
    /// Ensures an item exists, opens it without activation for read-only requests, then checks that
    /// the frame's document data is a text buffer, directly or through IVsTextBufferProvider. The
    /// frame's cookie is then looked up in the package's document manager, which must already know
    /// the document; every failed step throws.
    /// </summary>
    private DocumentTracker.OpenDocument2 OpenTextDocument(DocumentRef document, bool OpenReadOnly)
    {
        DocumentPath documentPath = ToDocumentPath(document);
        // IsDocumentInProject may already create the item. The extra GetOrAddItemId call covers the
        // case where it was not found.
        ErrorHandler.ThrowOnFailure(IsDocumentInProject(documentPath.FullPath, out var pfFound, new VSDOCUMENTPRIORITY[1], out var pitemid));
        if (pfFound == 0)
            pitemid = GetOrAddItemId(document);

        Guid LOGICAL_VIEW = default(Guid);
        ErrorHandler.ThrowOnFailure(OpenItemCore(pitemid, ref LOGICAL_VIEW, IntPtr.Zero, OpenReadOnly ? ItemOpener.WindowShowMode.NoActivate : ItemOpener.WindowShowMode.Activate, out IVsWindowFrame ppWindowFrame));
        if (ppWindowFrame == null)
            throw new Exception($"Failed to open {documentPath} - empty frame");

        ErrorHandler.ThrowOnFailure(ppWindowFrame.GetProperty((int)__VSFPROPID.VSFPROPID_DocData, out object docData));
        ErrorHandler.ThrowOnFailure(ppWindowFrame.GetProperty((int)__VSFPROPID.VSFPROPID_DocCookie, out object cookieValue));
        IVsTextLines ppTextLines = docData as IVsTextLines;
        if (ppTextLines == null)
            (docData as IVsTextBufferProvider)?.GetTextBuffer(out ppTextLines);

        if (ppTextLines == null)
            throw new Exception($"Failed to open {documentPath} - not a text file");

        // The cookie property comes back as an object and is converted to the uint key
        // FindByCookie takes.
        uint docCookie = Convert.ToUInt32(cookieValue);
        return package.DocumentManager.FindByCookie(docCookie) ?? throw new Exception(document.Path + " did not raise the document opened event");
    }

    /// <summary>
    /// 更新为激活状态
    /// </summary>
    public void NotifyActiveConfigChanged()
    {
        // Runs the listener's configuration-change handling for this project at once; errors are
        // logged with the project path.
        try
        {
            solutionUpdateListener?.OnActiveProjectCfgChange(this);
        }
        catch (Exception ex)
        {
            Diagnostics2.Log.Error(ex, "failed to update the active project configuration for " + BusinessObject?.ProjectFilePath);
        }
    }

    public CanonicalDocumentPath[] CanonicalFilePaths
    {
        get
        {
            return canonicalFilePaths;
        }
        private set
        {
            canonicalFilePaths = value;
        }
    }

    public void SetDocumentPaths(DocumentPath[] paths)
    {
        // A null array clears CanonicalFilePaths; either way the editable file manager then
        // refreshes file access.
        CanonicalFilePaths = paths?.ArraySelect(CanonicalDocumentPath.Make);
        package.EditableFileManager.RefreshFileAccess();
    }

    /// <summary>
    /// Event handler that saves the project element.
    /// </summary>
    private void OnSaveRequested(object sender, EventArgs e)
    {
        SaveProjectElement();
    }

    /// <summary>
    /// Joins the directory and file name returned by the solution and ignores the third output.
    /// </summary>
    private string GetSolutionFilePath()
    {
        ErrorHandler.ThrowOnFailure(GetService2<SVsSolution, IVsSolution>().GetSolutionInfo(out string solutionDirectory, out string solutionFile, out string _));
        return Path.Combine(solutionDirectory, solutionFile);
    }

    /// <summary>
    /// Gives ConfigProvider the property page source of the current root item at each access, or
    /// null without a root item.
    /// </summary>
    private class ConfigurationSource : ConfigProvider.IProviderOwner
    {
        private readonly ProjectNode project;

        public ConfigurationSource(ProjectNode project)
        {
            this.project = project;
        }

        public BrowseNode PageSource => this.project.RootHierarchyItem?.PageSource;
    }

    /// <summary>
    /// Info bar content showing a status message. The WPF element is created once on first request
    /// and reused, and later statuses reach it through TrySetStatus. Disposal only runs the
    /// callback given at construction, which removes the bar from its host.
    /// </summary>
    private class StatusBarElement : IVsUIWpfElement, IVsUIElement, IDisposable
    {
        private Dravidor.GUI.WPF.Basics.BasicStatusMessage status;
        private StatusOverlayTip element;
        private readonly Action<IVsUIElement> onDispose;

        public StatusBarElement(Dravidor.GUI.WPF.Basics.BasicStatusMessage status, Action<IVsUIElement> onDispose)
        {
            this.status = status;
            this.onDispose = onDispose;
        }

        public int CreateFrameworkElement(out object ppobjElement)
        {
            if (element == null)
            {
                element = new StatusOverlayTip
                {
                    Status = status
                };
            }

            ppobjElement = element;
            return 0;
        }

        /// <summary>
        /// Returns null until CreateFrameworkElement has run.
        /// </summary>
        public int GetFrameworkElement(out object ppobjElement)
        {
            ppobjElement = element;
            return 0;
        }

        public int get_DataSource(out IVsUISimpleDataSource ppSimpleDataSource)
        {
            ppSimpleDataSource = null;
            return 0;
        }

        public int put_DataSource(IVsUISimpleDataSource pSimpleDataSource)
        {
            return 0;
        }

        public int TranslateAccelerator(IVsUIAccelerator pAccelerator)
        {
            return VSConstants.E_NOTIMPL;
        }

        public int GetUIObject(out object ppUIObj)
        {
            ppUIObj = this;
            return 0;
        }

        public void Dispose()
        {
            onDispose?.Invoke(this);
        }

        /// <summary>
        /// Returns false for a null status so the caller replaces the bar. Once the element exists
        /// the new status goes to its DataContext; the stored status is what a not yet created
        /// element starts with.
        /// </summary>
        public bool TrySetStatus(Dravidor.GUI.WPF.Basics.BasicStatusMessage newStatus)
        {
            if (newStatus == null)
                return false;

            status = newStatus;
            if (element != null)
                element.DataContext = newStatus;

            return true;
        }
    }

    /// <summary>
    /// Disposable that runs an action on Dispose and logs, rather than throws, the action's
    /// exceptions.
    /// </summary>
    private class ActionScope : IDisposable
    {
        private readonly Action action;

        public ActionScope(Action action)
        {
            this.action = action;
        }

        public void Dispose()
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Diagnostics2.Log.Error(ex, "failed to complete an SCC-related operation");
            }
        }
    }

    /// <summary>
    /// Error list item built from a build message, with file and line copied from its location.
    /// Only errors and warnings set priority and error category; other types keep the base priority
    /// and the category enum's default value.
    /// </summary>
    private class BuildMessageTask : TaskListItem, IVsErrorItem
    {
        private readonly BuildMessage message;
        private readonly ProjectNode project;
        private readonly __VSERRORCATEGORY category;

        public BuildMessageTask(ProjectNode project, BuildMessage message)
        {
            this.project = project;
            this.message = message;
            base.Text = message.Message;
            base.Line = message.Location.Line;
            base.Document = message.Location.sFile;
            base.IsTextEditable = false;
            base.IsCheckedEditable = false;
            base.CanDelete = false;
            base.Category = TaskCategory.BuildCompile;
            switch (message.Type)
            {
                case ParsedBuildMessageType.Error:
                    base.Priority = TaskPriority.High;
                    category = __VSERRORCATEGORY.EC_ERROR;
                    break;
                case ParsedBuildMessageType.Warning:
                    base.Priority = TaskPriority.Normal;
                    category = __VSERRORCATEGORY.EC_WARNING;
                    break;
            }
        }

        /// <summary>
        /// Navigation opens the file with a span that starts and ends on the message's line.
        /// </summary>
        protected override void OnNavigate(EventArgs e)
        {
            DocumentOpener.OpenDocumentAtSpan(project.serviceProvider, message.Location.sFile, new TextSpan
            {
                iStartLine = message.Location.Line,
                iEndLine = message.Location.Line
            });
        }

        public int GetHierarchy(out IVsHierarchy hierarchy)
        {
            hierarchy = project;
            return 0;
        }

        public int GetCategory(out uint pCategory)
        {
            pCategory = (uint)this.category;
            return 0;
        }
    }

    /// <summary>
    /// Adds nothing to BuildMessageTask.
    /// </summary>
    private class BuildErrorTask : BuildMessageTask
    {
        public BuildErrorTask(ProjectNode project, BuildMessage message)
            : base(project, message)
        {
        }
    }

    /// <summary>
    /// Uses the CodeSense category; AddErrorTask creates only this type and ClearErrorTasks removes
    /// by it.
    /// </summary>
    private class UrlTask : BuildMessageTask
    {
        public UrlTask(ProjectNode project, BuildMessage message)
            : base(project, message)
        {
            base.Category = TaskCategory.CodeSense;
        }
    }

    /// <summary>
    /// Accepts every solution update event without action, except active configuration changes.
    /// </summary>
    private class SolutionUpdateListener : IVsUpdateSolutionEvents
    {
        private readonly IVsSolutionBuildManager buildManager;

        public SolutionUpdateListener(IVsSolutionBuildManager buildManager)
        {
            this.buildManager = buildManager;
        }

        public int UpdateSolution_Begin(ref int pfCancelUpdate)
        {
            return 0;
        }

        public int UpdateSolution_Done(int fSucceeded, int fModified, int fCancelCommand)
        {
            return 0;
        }

        public int UpdateSolution_StartUpdate(ref int pfCancelUpdate)
        {
            return 0;
        }

        public int UpdateSolution_Cancel()
        {
            return 0;
        }

        /// <summary>
        /// For ProjectNode hierarchies the active configuration is looked up and told to refresh; a
        /// configuration of another type is logged like any other failure. Always returns S_OK.
        /// </summary>
        public int OnActiveProjectCfgChange(IVsHierarchy pIVsHierarchy)
        {
            if (pIVsHierarchy is ProjectNode project)
            {
                IVsProjectCfg[] activeCfg = new IVsProjectCfg[1];
                try
                {
                    ErrorHandler.ThrowOnFailure(buildManager.FindActiveProjectCfg(IntPtr.Zero, IntPtr.Zero, project, activeCfg));
                    if (activeCfg[0] is ConfigProvider.ProjectCfg cfg)
                        cfg.NotifyUpdate();
                    else
                        throw new Exception($"Active project configuration ({activeCfg[0]}) is of invalid type");
                }
                catch (Exception ex)
                {
                    Diagnostics2.Log.Error(ex, "failed to apply active configuration change");
                }
            }

            return 0;
        }
    }

    private static class CalStringMarshaller
    {
        /// <summary>
        /// Builds a COM counted string array: one block of pointers, one per string, each pointing
        /// to a separate Unicode copy in CoTaskMem. For one string in a 64-bit process the pointer
        /// block is 8 bytes. A null array gives a zero count and a null pointer.
        /// </summary>
        public static CALPOLESTR ToCalPolyString(string[] strings)
        {
            CALPOLESTR result;
            result = default(CALPOLESTR);
            if (strings != null)
            {
                result.cElems = (uint)strings.Length;
                int elementSize = Marshal.SizeOf(typeof(IntPtr));
                result.pElems = Marshal.AllocCoTaskMem(strings.Length * elementSize);
                IntPtr ptr = result.pElems;
                foreach (string text in strings)
                {
                    IntPtr val = Marshal.StringToCoTaskMemUni(text);
                    Marshal.WriteIntPtr(ptr, val);
                    // The cursor advances by pointer size, and ToInt64 keeps the arithmetic valid
                    // in both 32-bit and 64-bit processes.
                    ptr = new IntPtr(ptr.ToInt64() + elementSize);
                }
            }

            return result;
        }

        /// <summary>
        /// Writes each flag as a 32-bit value into one CoTaskMem block, so two flags take 8 bytes.
        /// A null array gives a zero count and a null pointer.
        /// </summary>
        public static CADWORD ToCalDword(tagVsSccFilesFlags[] flags)
        {
            CADWORD result;
            result = default(CADWORD);
            if (flags != null)
            {
                result.cElems = (uint)flags.Length;
                int elementSize = Marshal.SizeOf(typeof(uint));
                result.pElems = Marshal.AllocCoTaskMem(flags.Length * elementSize);
                IntPtr ptr = result.pElems;
                foreach (tagVsSccFilesFlags flag in flags)
                {
                    Marshal.WriteInt32(ptr, (int)flag);
                    ptr = new IntPtr(ptr.ToInt64() + elementSize);
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Line list whose edits are replayed into an editor text buffer after the base collection has
    /// changed and raised its events. Insertions, removals and equal-count replacements are
    /// mirrored; Reset, Move and mismatched replacements throw after the collection has already
    /// changed.
    /// </summary>
    private class TextLinesCollection : ObservableCollection<string>
    {
        private readonly IVsTextLines textLines;

        public TextLinesCollection(IVsTextLines textLines, string[] collection)
            : base(collection)
        {
            this.textLines = textLines;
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
                    {
                        // Items that are not strings are dropped before the lines are inserted at
                        // NewStartingIndex.
                        string[] newLines = e.NewItems.OfType<string>().ToArray();
                        TextLinesExtensions.InsertLines(textLines, e.NewStartingIndex, newLines, 0, null);
                        break;
                    }
                case NotifyCollectionChangedAction.Remove:
                    {
                        // Whole lines are removed by deleting from column 0 of the first to column
                        // 0 of the line after the last; removing 2 lines at index 3 deletes (3,0)
                        // to (5,0).
                        var SourceRange = new SourceRange(new SourceCoordinates(e.OldStartingIndex, 0), new SourceCoordinates(e.OldStartingIndex + e.OldItems.Count, 0));
                        TextLinesExtensions.ReplaceRange(textLines, SourceRange, "");

                        break;
                    }
                case NotifyCollectionChangedAction.Replace:
                    {
                        if (e.OldItems.Count != e.NewItems.Count)
                            throw new Exception("Replacing lines with mismatching counts is not supported");

                        // Each line is replaced from column 0 to its current length, so its line
                        // break stays; a line whose length cannot be read is left unchanged.
                        for (int i = 0; i < e.OldItems.Count; i++)
                        {
                            if (!Microsoft.VisualStudio.ErrorHandler.Failed(textLines.GetLengthOfLine(e.OldStartingIndex + i, out int piLength)))
                                TextLinesExtensions.ReplaceRange(textLines, new SourceRange(new SourceCoordinates(e.OldStartingIndex + i, 0), new SourceCoordinates(e.OldStartingIndex + i, piLength)), (string)e.NewItems[i]);
                        }

                        break;
                    }
            }
        }
    }
}
