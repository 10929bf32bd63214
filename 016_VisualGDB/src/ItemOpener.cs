/*
 * Tracks and manipulates the editor documents of one hosted project through the Visual Studio
 * running document table (RDT) and the open-document shell service. The constructor fetches those
 * services and subscribes to the package's document lifecycle event. That event's handler
 * maintains HookedDocuments, a cookie-keyed map of the documents whose hierarchy is HostedProject;
 * Dispose removes the subscription. Most lookups call FindAndLockDocument with RDT_NoLock and
 * place the returned document data pointer in a DocumentDataHolder scoped to a using block.
 * OpenDocument picks a local or remote editor, assigns a language service to CMake-kind buffers
 * and records the RDT cookie on the hierarchy item; the rename, move, save and close helpers
 * update the RDT and the map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.TextManager.Interop;
using VisualGDB.VSPackage;

public class ItemOpener : IDisposable
{
    /// <summary>
    /// One RDT document as this class sees it. FilePath is fixed once created, while ItemId is
    /// changed in place by MoveDocument.
    /// </summary>
    public class DocumentEntry
    {
        public readonly string FilePath;
        public uint ItemId;
        public uint Cookie;
        public override string ToString()
        {
            return FilePath;
        }
        public DocumentEntry(string FilePath, uint ItemId, uint Cookie)
        {
            this.FilePath = FilePath;
            this.Cookie = Cookie;
            this.ItemId = ItemId;
        }
    }

    /// <summary>
    /// When OpenDocument receives these for a local copy, the fields go straight to
    /// OpenSpecificEditor instead of letting the shell pick the best standard editor.
    /// </summary>
    public class EditorOptions
    {
        public string PhysicalView;
        public Guid EditorType;
        public uint Flags;
    }

    /// <summary>
    /// Keyed by RDT cookie, so a second notification for the same cookie replaces its entry rather
    /// than adding a duplicate.
    /// </summary>
    Dictionary<uint, DocumentEntry> HookedDocuments = new Dictionary<uint, DocumentEntry>();
    IVsRunningDocumentTable RunningDocumentTable;
    IVsUIShellOpenDocument OpenDocumentShell;
    Microsoft.VisualStudio.OLE.Interop.IServiceProvider ServiceProvider;
    VisualGDBPackageCommon PackageInstance;
    ServiceProvider ServiceProviderObject;
    ProjectHierarchy HostedProject;

    public ItemOpener(Microsoft.VisualStudio.OLE.Interop.IServiceProvider ServiceProvider, ProjectHierarchy HostedProject, VisualGDBPackageCommon PackageInstance)
    {
        this.ServiceProvider = ServiceProvider;
        this.PackageInstance = PackageInstance;
        this.HostedProject = HostedProject;
        ServiceProviderObject = new ServiceProvider(ServiceProvider);
        // The RDT is required: without it, construction fails with NullReferenceException.
        RunningDocumentTable = ServiceProviderObject.GetService(typeof(SVsRunningDocumentTable)) as IVsRunningDocumentTable;
        if (RunningDocumentTable == null)
            throw new NullReferenceException("Failed to get the running document table");

        OpenDocumentShell = ServiceProviderObject.GetService(typeof(SVsUIShellOpenDocument)) as IVsUIShellOpenDocument;

        // The package event holds a reference to this instance until Dispose removes the handler.
        PackageInstance.DocumentManager.LifecycleChanged += DocumentManager_OnDocumentStateChanged;
    }

    /// <summary>
    /// Detailed notifications add or replace an entry only when the document's hierarchy is
    /// HostedProject. Simple notifications remove the cookie whatever its hierarchy, and removing
    /// an unknown cookie does nothing.
    /// </summary>
    void DocumentManager_OnDocumentStateChanged(object Sender, NotificationEventArgs Args)
    {
        var Remote = Args as NotificationEventArgs.DetailedNotificationEventArgs;
        
        if (Remote != null)
        {
            if (Remote.Context.Hierarchy == HostedProject)
               HookedDocuments[Args.Payload.Cookie] = new DocumentEntry(Args.Payload.Path.FullPath, Remote.Context.ItemId, Args.Payload.Cookie);
        }
        else
        {
            var Removed = Args as NotificationEventArgs.SimpleNotificationEventArgs;
            if (Removed != null)
                HookedDocuments.Remove(Removed.Payload.Cookie);
        }
    }

    public void Dispose()
    {
        PackageInstance.DocumentManager.LifecycleChanged -= DocumentManager_OnDocumentStateChanged;
    }

    /// <summary>
    /// Builds a new array on each call, so callers can iterate it while notifications change the
    /// map. The entries themselves are shared, not copied.
    /// </summary>
    public DocumentEntry[] OpenDocuments
    {
        get
        {
            return HookedDocuments.Values.ToArray();
        }
    }

    /// <summary>
    /// If the RDT lookup fails, ThrowOnFailure throws; TryGetCookie returns null in that case
    /// instead.
    /// </summary>
    public uint GetDocumentCookie(string File)
    {
        using(DocumentDataHolder Pointer = new DocumentDataHolder())
        {
            IVsHierarchy ParentHierarchy;
            uint ItemInDocument, Cookie;

            ErrorHandler.ThrowOnFailure(RunningDocumentTable.FindAndLockDocument((uint)_VSRDTFLAGS.RDT_NoLock, File, out ParentHierarchy, out ItemInDocument, out Pointer.Handle, out Cookie));
            return Cookie;
        }
    }

    public uint? TryGetCookie(string File)
    {
        using (DocumentDataHolder Pointer = new DocumentDataHolder())
        {
            IVsHierarchy ParentHierarchy;
            uint ItemInDocument, Cookie;

            if (ErrorHandler.Failed(RunningDocumentTable.FindAndLockDocument((uint)_VSRDTFLAGS.RDT_NoLock, File, out ParentHierarchy, out ItemInDocument, out Pointer.Handle, out Cookie)))
                return null;

            return Cookie;
        }
    }

    /// <summary>
    /// A failed lookup gives null, which GetValueOrDefault turns into 0. Both a failure and a zero
    /// cookie therefore count as not open.
    /// </summary>
    public bool IsOpen(string File)
    {
        return TryGetCookie(File).GetValueOrDefault() != 0;
    }

    public string ReadDocumentText(DocumentRef DocID)
    {
        using (DocumentDataHolder Pointer = new DocumentDataHolder())
        {
            IVsHierarchy ParentHierarchy;
            uint ItemInDocument, Cookie;

            ErrorHandler.ThrowOnFailure(RunningDocumentTable.FindAndLockDocument((uint)_VSRDTFLAGS.RDT_NoLock, DocID.Path, out ParentHierarchy, out ItemInDocument, out Pointer.Handle, out Cookie));
            if (Pointer.Handle == IntPtr.Zero)
                return null;

            var Obj = Marshal.GetObjectForIUnknown(Pointer.Handle);
            IVsTextLines Lines = Obj as IVsTextLines;

            // Document data can be the text buffer itself or an object that provides one, so both
            // forms are tried.
            if (Lines == null)
                (Obj as IVsTextBufferProvider)?.GetTextBuffer(out Lines);

            if (Lines == null)
                return null;

            int LineCount;
            ErrorHandler.ThrowOnFailure(Lines.GetLineCount(out LineCount));

            int LastLineLength;
            ErrorHandler.ThrowOnFailure(Lines.GetLengthOfLine(LineCount - 1, out LastLineLength));

            string Text;
            ErrorHandler.ThrowOnFailure(Lines.GetLineText(0, 0, LineCount - 1, LastLineLength, out Text));
            // A null text from a successful call is treated as an error, unlike the earlier null
            // returns.
            return Text ?? throw new Exception("Failed to fetch contents for " + DocID.Path);
        }
    }

    public enum WindowShowMode
    {
        Activate = 0,
        NoActivate = 1,
    }

    public IVsWindowFrame OpenDocument(HierarchyNode2 Session, DocumentRef FileID, WindowShowMode Behavior = WindowShowMode.Activate, bool MarkAsNew = true, 
        Guid AssociatedView = default(Guid), EditorOptions Editor = null)
    {
        IVsUIShellOpenDocument3 OpenDocumentShell3 = this.OpenDocumentShell as IVsUIShellOpenDocument3;

        IVsNewDocumentStateContext context = null;
        // With MarkAsNew and an IVsUIShellOpenDocument3 service, the document opens in provisional
        // state. The previous state, returned as context, is restored in the finally block even if
        // opening throws.
        if (OpenDocumentShell3 != null && MarkAsNew)
        {
            Guid F = typeof(ItemOpener).GUID;
            context = OpenDocumentShell3.SetNewDocumentState((uint)__VSNEWDOCUMENTSTATE.NDS_Provisional, ref F);
        }

        try
        {
            using (DocumentDataHolder Pointer = new DocumentDataHolder())
            {
                IVsHierarchy ParentHierarchy;
                uint ItemInDocument, Cookie;

                // The document data found here is passed to the editor calls below, so a document
                // already loaded in the RDT is reused. If the lookup fails, the method throws.
                ErrorHandler.ThrowOnFailure(RunningDocumentTable.FindAndLockDocument((uint)_VSRDTFLAGS.RDT_NoLock, FileID.Path, out ParentHierarchy, out ItemInDocument, out Pointer.Handle, out Cookie));

                IVsWindowFrame OpenedFrame;
                string TabTitle;

                // For NoActivate, a frame that already shows the file is returned as is, without
                // showing it again or recording its cookie on the item.
                if (Behavior == WindowShowMode.NoActivate)
                {
                    int IsOpenFlag;
                    uint[] OpenItemID = new uint[1];
                    IVsUIHierarchy OpenHierarchy;
                    if (ErrorHandler.Succeeded(OpenDocumentShell.IsDocumentOpen(Session.Owner, Session.Index, FileID.Path, ref AssociatedView, (uint)__VSIDOFLAGS.IDO_IgnoreLogicalView,
                        out OpenHierarchy, OpenItemID, out OpenedFrame, out IsOpenFlag)) && IsOpenFlag != 0 && OpenedFrame != null)
                        return OpenedFrame;
                }

                // Local copies use System.IO path handling and either the caller's EditorOptions
                // or the shell's best standard editor. Every other kind uses the remote source
                // file editor factory and NativePath for the tab title.
                if (FileID.Kind == DocumentKind.LocalCopy)
                {
                    TabTitle = System.IO.Path.GetFileName(FileID.Path);

                    if(Editor != null)
                        ErrorHandler.ThrowOnFailure(OpenDocumentShell.OpenSpecificEditor(Editor.Flags, FileID.Path, ref Editor.EditorType,
                            Editor.PhysicalView, ref AssociatedView, TabTitle, Session.Owner, Session.Index, Pointer.Handle, ServiceProvider, out OpenedFrame));
                    else
                        ErrorHandler.ThrowOnFailure(OpenDocumentShell.OpenStandardEditor((uint)__VSOSEFLAGS.OSE_ChooseBestStdEditor, FileID.Path, ref AssociatedView, TabTitle,
                            Session.Owner, Session.Index, Pointer.Handle, ServiceProvider, out OpenedFrame));
                }
                else
                {
                    var ViewGuid = typeof(VisualGDB.Editors.RemoteSourceFileEditorFactory).GUID;
                    TabTitle = NativePath.GetFileName(FileID.Path);
                    ErrorHandler.ThrowOnFailure(OpenDocumentShell.OpenSpecificEditor((uint)0, FileID.Path, ref ViewGuid, null, ref AssociatedView, TabTitle,
                        (IVsUIHierarchy)Session.Owner, Session.Index, Pointer.Handle, ServiceProvider, out OpenedFrame));
                }

                if (OpenedFrame != null)
                {
                    object PersistLongValue;
                    int IntValue;

                    // Language is chosen by file name. Names ending in .cmake (any case), or
                    // exactly CMakeLists.txt, get the CMake service; names ending in .ino get the
                    // C++ service. For example, Sketch.ino gets the C++ service, while
                    // cmakelists.txt keeps the editor's default.
                    if (FileID.Kind == DocumentKind.CMake)
                    {
                        string Name = NativePath.GetFileName(FileID.Path);
                        Guid? NewLanguageGUID = null;
                        if (Name.EndsWith(".cmake", StringComparison.InvariantCultureIgnoreCase) || Name == "CMakeLists.txt")
                            NewLanguageGUID = typeof(CyraTecImpl.CMake.CMakeLanguageService).GUID;
                        if (Name.EndsWith(".ino", StringComparison.InvariantCultureIgnoreCase))
                            NewLanguageGUID = typeof(CppLanguageService.CppLanguageServiceObject).GUID;

                        if(NewLanguageGUID != null)
                        {
                            object BufferLines;
                            ErrorHandler.ThrowOnFailure(OpenedFrame.GetProperty((int)__VSFPROPID.VSFPROPID_DocData, out BufferLines));
                            IVsTextLines LanguageServiceGUIDLines = null;
                            (BufferLines as IVsTextBufferProvider)?.GetTextBuffer(out LanguageServiceGUIDLines);
                            if (LanguageServiceGUIDLines != null)
                            {
                                Guid GUID = NewLanguageGUID.Value;
                                LanguageServiceGUIDLines.SetLanguageServiceID(ref GUID);
                            }
                        }
                    }


                    // The frame's RDT cookie is stored as the hierarchy item's handle after
                    // conversion to int.
                    ErrorHandler.ThrowOnFailure(OpenedFrame.GetProperty((int)__VSFPROPID.VSFPROPID_DocCookie, out PersistLongValue));
                    IntValue = Convert.ToInt32(PersistLongValue);
                    Session.Owner.SetItemHandle(Session.Index, IntValue);

                    if (Behavior == WindowShowMode.Activate)
                        OpenedFrame.Show();
                    else
                        OpenedFrame.ShowNoActivate();
                }

                return OpenedFrame;
            }
        }
        finally
        {
            // Runs on success, early return and exception alike, so the provisional state never
            // outlives this call.
            if (context != null)
                context.Restore();
        }
    }

    /// <summary>
    /// Moves an RDT entry to another item of HostedProject by renaming the document to its own path
    /// under the new item id. VSITEMID_NIL skips the RDT call and only updates the entry, and an
    /// unchanged id returns at once.
    /// </summary>
    public void MoveDocument(DocumentEntry Document, uint NewValue)
    {
        if (Document.ItemId == NewValue)
            return;

        if (NewValue != VSConstants.VSITEMID_NIL)
        {
            using (var VSProjectHolder = new DocumentDataHolder(HostedProject, typeof(IVsHierarchy)))
            {
                ErrorHandler.ThrowOnFailure(RunningDocumentTable.RenameDocument(Document.FilePath, Document.FilePath, VSProjectHolder.Handle, NewValue));
            }
        }

        Document.ItemId = NewValue;
    }

    /// <summary>
    /// Does nothing when the old path is not in the RDT. Otherwise the map entry is written under
    /// the document's cookie, even if the cookie was not tracked before. Every window showing that
    /// document data then gets the new file name as its caption.
    /// </summary>
    public void RenameDocument(string OldLocalFile, string NewLocalFile, uint NewPIDL)
    {
        using (DocumentDataHolder Pointer = new DocumentDataHolder())
        {
            IVsHierarchy ParentHierarchy;
            uint ItemInDocument, Cookie;

            if(ErrorHandler.Succeeded(RunningDocumentTable.FindAndLockDocument((uint)_VSRDTFLAGS.RDT_NoLock, OldLocalFile, out ParentHierarchy, out ItemInDocument, 
                                                                               out Pointer.Handle, out Cookie)))
            {
                using (DocumentDataHolder Pointer2 = new DocumentDataHolder(HostedProject, typeof(IVsHierarchy)))
                {
                    RunningDocumentTable.RenameDocument(OldLocalFile, NewLocalFile, Pointer2.Handle, NewPIDL);
                }

                HookedDocuments[Cookie] = new DocumentEntry(NewLocalFile, NewPIDL, Cookie);
                
                SetWindowCaption(Pointer.Handle, System.IO.Path.GetFileName(NewLocalFile));
            }
        }
    }

    /// <summary>
    /// Compares raw IUnknown pointers because DocData arrives as a pointer. Enumeration stops at
    /// the first Next call that does not return exactly one frame with S_OK.
    /// </summary>
    public void SetWindowCaption(IntPtr DocData, string NewTitle)
    {
        IEnumWindowFrames Frames;
        ErrorHandler.ThrowOnFailure(HostedProject.GetService2<SVsUIShell, IVsUIShell>().GetDocumentWindowEnum(out Frames));
        IVsWindowFrame[] FrameData = new IVsWindowFrame[1];
        uint ReturnedFrames;

        while(Frames.Next(1, FrameData, out ReturnedFrames) == VSConstants.S_OK && ReturnedFrames == 1)
        {
            IVsWindowFrame Frame = FrameData[0];

            object iUnknown;
            if (ErrorHandler.Succeeded(Frame.GetProperty((int)__VSFPROPID.VSFPROPID_DocData, out iUnknown)))
            {
                // GetIUnknownForObject adds a reference, which the finally block releases whether
                // or not the pointers match.
                IntPtr DocDataPtr = Marshal.GetIUnknownForObject(iUnknown);
                try
                {
                    if (DocDataPtr == DocData)
                        ErrorHandler.ThrowOnFailure(Frame.SetProperty((int)__VSFPROPID.VSFPROPID_OwnerCaption, NewTitle));
                }
                finally
                {
                    if (DocDataPtr != IntPtr.Zero)
                        Marshal.Release(DocDataPtr);
                }
            }
        }
    }

    /// <summary>
    /// Walks the RDT one cookie at a time and saves only dirty documents. Documents whose info
    /// cannot be read are skipped, and a failing save does not stop the loop.
    /// </summary>
    public void SaveAllDocuments()
    {
        IEnumRunningDocuments D;
        ErrorHandler.ThrowOnFailure(RunningDocumentTable.GetRunningDocumentsEnum(out D));
        while (true)
        {
            uint[] Docs = new uint[1];
            uint Fetched;

            // Stops on a failed Next or when no cookie is returned.
            if (ErrorHandler.Failed(D.Next(1, Docs, out Fetched)) || Fetched < 1) break;

            using (DocumentDataHolder Pointer = new DocumentDataHolder())
            {
                uint Flags, EditLocks, ReadLocks;
                string MkDocument;
                IVsHierarchy Hierarchy;
                uint ItemIndex;

                if (ErrorHandler.Failed(RunningDocumentTable.GetDocumentInfo(Docs[0], out Flags, out ReadLocks, out EditLocks, out MkDocument, out Hierarchy, 
                                                               out ItemIndex, out Pointer.Handle)))
                    continue;

                RunningDocumentTable.SaveDocuments((uint)__VSRDTSAVEOPTIONS.RDTSAVEOPT_SaveIfDirty, Hierarchy, ItemIndex, Docs[0]);
            }
        }
    }


    /// <summary>
    /// Closes the document only when the RDT lists it under VSProject. A failed lookup or a
    /// different hierarchy leaves it open.
    /// </summary>
    internal void CloseDocumentElement(string Project, ProjectHierarchy VSProject, IVsSolution Solution)
    {
        using (DocumentDataHolder Pointer = new DocumentDataHolder())
        {
            IVsHierarchy ParentHierarchy;
            uint ItemInDocument, Cookie;

            if(ErrorHandler.Succeeded(RunningDocumentTable.FindAndLockDocument((uint)_VSRDTFLAGS.RDT_NoLock, Project, out ParentHierarchy, out ItemInDocument,
                                                               out Pointer.Handle, out Cookie)))
            {
                if (ParentHierarchy != VSProject)
                    return;

                ErrorHandler.ThrowOnFailure(Solution.CloseSolutionElement(30u, VSProject, Cookie));
            }
        }
    }

    /// <summary>
    /// Saves only if dirty, addressing the document by the item id and cookie stored in the entry;
    /// failure throws.
    /// </summary>
    public void SaveDocument(IVsHierarchy AssociatedHierarchy, DocumentEntry Document)
    {
        ErrorHandler.ThrowOnFailure(RunningDocumentTable.SaveDocuments((uint)__VSRDTSAVEOPTIONS.RDTSAVEOPT_SaveIfDirty, AssociatedHierarchy, Document.ItemId, Document.Cookie));
    }
}
