/*
 * Keeps a live index of the text documents open in Visual Studio windows by listening to running
 * document table events, and republishes those events as its own. EnsureInitialized creates the
 * watcher, which subscribes to the table and builds a registry seeded from the documents already
 * open. Until then, every lookup returns null and Documents is empty. The registry indexes each
 * DocumentSession by document cookie and by text buffer. A document enters when its first window
 * is shown and leaves when its last tracked frame is hidden; at that point Closed fires and its
 * text listener is released. TrackedDocument gives callers buffer reads, edits, dirty state and
 * change notifications.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using VisualGDB.VSPackage;

public class DocumentTracker : IDocumentProvider, IDisposable
{
    private readonly VisualGDBPackageCommon _package;
    /// <summary>
    /// Null until EnsureInitialized runs. Every query reaches it through ?. so callers get null or
    /// an empty array before that.
    /// </summary>
    private RunningDocWatcher2 _watcher;
    /// <summary>
    /// Keyed by the GUID of each service's runtime type. TrackedDocument.LanguageService looks up a
    /// buffer's language service ID in this map.
    /// </summary>
    private Dictionary<Guid, LanguageService> _languageServices = new Dictionary<Guid, LanguageService>();

    public event EventHandler<DocumentStateArgs> StateChanged;
    public event EventHandler<DocumentEventArgs> WindowShown;
    public event EventHandler<DocumentEventArgs> WindowHidden;
    public event EventHandler<DocumentArgs> DocumentSaved;
    public event EventHandler<DocumentArgs> DocumentChanged;

    public DocumentTracker(VisualGDBPackageCommon package)
    {
        _package = package;
    }

    private void OnWindowShown(uint cookie, DocumentSession document, IVsWindowFrame frame)
    {
        WindowShown?.Invoke(this, new DocumentEventArgs(document, cookie, frame));
    }

    private void OnWindowHidden(uint cookie, DocumentSession document, IVsWindowFrame frame)
    {
        WindowHidden?.Invoke(this, new DocumentEventArgs(document, cookie, frame));
    }

    private void OnDocumentSaved(DocumentSession document)
    {
        DocumentSaved?.Invoke(this, new DocumentArgs(document));
    }

    /// <summary>
    /// StateChanged fires for every state argument. DocumentChanged also fires, but only for
    /// DocumentChangedArgs, which the watcher raises when a document gains its first visible frame.
    /// DocumentClosedArgs reach StateChanged alone.
    /// </summary>
    private void OnStateChanged(DocumentStateArgs args)
    {
        StateChanged?.Invoke(this, args);
        DocumentChangedArgs changed = args as DocumentChangedArgs;
        if (changed != null)
            DocumentChanged?.Invoke(this, new DocumentArgs(((DocumentStateArgs)changed).Document));
    }

    /// <summary>
    /// A second call keeps the existing watcher, so repeated initialization does not subscribe
    /// twice.
    /// </summary>
    public void EnsureInitialized()
    {
        if (_watcher != null)
            return;
        _watcher = new RunningDocWatcher2(this);
    }

    /// <summary>
    /// A later service whose type carries the same GUID replaces the earlier one.
    /// </summary>
    public void RegisterLanguageService(LanguageService service)
    {
        Guid id = service.GetType().GUID;
        _languageServices[id] = service;
    }

    public TrackedDocument FindByLines(IVsTextLines lines)
    {
        return _watcher?.FindDocument(lines);
    }

    public TrackedDocument FindById(uint cookie)
    {
        return _watcher?.FindDocumentById(cookie);
    }

    IEnumerable<DocumentKey> IDocumentProvider.Documents
    {
        get { return Documents; }
    }

    /// <summary>
    /// Returns the registry's array copy taken under its lock, so callers can enumerate it while
    /// documents open or close.
    /// </summary>
    public TrackedDocument[] Documents
    {
        get
        {
            TrackedDocument[] documents = _watcher?.OpenDocuments;
            return documents ?? new TrackedDocument[0];
        }
    }

    public TrackedDocument ActiveDocument
    {
        get { return _watcher?.CurrentDocument; }
    }

    public IVsWindowFrame ActiveWindowFrame
    {
        get { return _watcher?.CurrentWindowFrame; }
    }

    /// <summary>
    /// Disposing the watcher unsubscribes from running document table events.
    /// </summary>
    public void Dispose()
    {
        ActionDisposable.DisposeAndNull(ref _watcher);
    }

    /// <summary>
    /// Holds one running document table entry. LoadDocumentInfo stores the document cookie in
    /// ItemId and the hierarchy item id in ItemIndex. default(DocumentInfo), with a null Path, is
    /// the "not found" value callers test for.
    /// </summary>
    public struct DocumentInfo
    {
        public readonly string Path;
        public readonly uint ItemId;
        public readonly object DocData;
        public readonly IVsHierarchy Hierarchy;
        public readonly uint ItemIndex;

        public DocumentInfo(string path, uint itemId, object docData, IVsHierarchy hierarchy, uint itemIndex)
        {
            Path = path;
            ItemId = itemId;
            DocData = docData;
            Hierarchy = hierarchy;
            ItemIndex = itemIndex;
        }

        /// <summary>
        /// The doc data may be the buffer itself or an object that provides one. This gives null
        /// when it is neither.
        /// </summary>
        public IVsTextLines TextLines
        {
            get
            {
                IVsTextLines lines = DocData as IVsTextLines;
                if (lines == null)
                {
                    IVsTextBufferProvider provider = DocData as IVsTextBufferProvider;
                    if (provider != null)
                        provider.GetTextBuffer(out lines);
                }
                return lines;
            }
        }
    }

    private class RunningDocWatcher2 : IVsRunningDocTableEvents, IDisposable
    {
        public readonly DocumentTracker Owner;
        private readonly IVsRunningDocumentTable _runningDocTable;
        private readonly IVsSolution _solution;
        private readonly DocumentRegistry _registry;
        private IVsWindowFrame _currentWindowFrame;
        /// <summary>
        /// Overwritten by the Advise call in the constructor. Dispose needs it to unsubscribe.
        /// </summary>
        private readonly uint _eventsCookie = uint.MaxValue;
        /// <summary>
        /// uint.MaxValue marks that no document window is current. OnAfterDocumentWindowHide resets
        /// to it.
        /// </summary>
        private uint _currentCookie = uint.MaxValue;

        /// <summary>
        /// Only the solution file path is returned; the directory and user-options outputs are
        /// dropped.
        /// </summary>
        public string SolutionFilePath
        {
            get
            {
                string directory, file, userOptions;
                _solution.GetSolutionInfo(out directory, out file, out userOptions);
                return file;
            }
        }

        public RunningDocWatcher2(DocumentTracker owner)
        {
            Owner = owner;
            _runningDocTable = Owner._package.GetService<SVsRunningDocumentTable, IVsRunningDocumentTable>();
            _solution = Owner._package.GetService<SVsSolution, IVsSolution>();
            _runningDocTable.AdviseRunningDocTableEvents(this, out _eventsCookie);
            _registry = new DocumentRegistry(owner, _runningDocTable);
        }

        public DocumentSession[] OpenDocuments
        {
            get { return _registry.GetAllDocuments(); }
        }

        /// <summary>
        /// Lock events are ignored, because registry membership follows window show and hide events
        /// instead.
        /// </summary>
        int IVsRunningDocTableEvents.OnAfterFirstDocumentLock(uint docCookie, uint lockType, uint readLocksRemaining, uint editLocksRemaining)
        {
            return VSConstants.S_OK;
        }

        int IVsRunningDocTableEvents.OnBeforeLastDocumentUnlock(uint docCookie, uint lockType, uint readLocksRemaining, uint editLocksRemaining)
        {
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Looks up without creating, so a save of an untracked document does not add it to the
        /// registry.
        /// </summary>
        int IVsRunningDocTableEvents.OnAfterSave(uint docCookie)
        {
            DocumentSession document = _registry.GetOrCreate(docCookie, false);
            document?.NotifySaved();
            Owner.OnDocumentSaved(document);
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Matches only when the attribute mask equals RDTA_MkDocument exactly. The new path is
        /// reread from the table, and ChangePath ignores a null result.
        /// </summary>
        int IVsRunningDocTableEvents.OnAfterAttributeChange(uint docCookie, uint attributes)
        {
            if (attributes == (uint)__VSRDTATTRIB.RDTA_MkDocument)
                _registry.GetOrCreate(docCookie, false)?.RenameTo(_registry.GetFilePath(docCookie));
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Every show updates the current cookie and frame. Only a first show may create a session;
        /// a repeat show only looks one up. For example, document 7 opening in frame A (firstShow
        /// 1) is created, A is recorded, DocumentChangedArgs is raised, and WindowShown fires if 7
        /// was not already current. Returning to A later with firstShow 0 only raises WindowShown
        /// if another cookie was current in between.
        /// </summary>
        int IVsRunningDocTableEvents.OnBeforeDocumentWindowShow(uint docCookie, int firstShow, IVsWindowFrame frame)
        {
            bool cookieChanged = _currentCookie != docCookie;
            _currentCookie = docCookie;
            CurrentWindowFrame = frame;
            DocumentSession document;
            if (firstShow == 1)
            {
                document = _registry.GetOrCreate(docCookie, true);
                if (document != null)
                {
                    // Captured before the frame is added, so DocumentChanged fires only on the
                    // move from no frames to one. A second window on the same document does not
                    // raise it again.
                    bool wasHidden = !document.HasOpenFrames;
                    document.SetFrameVisible(frame, true);
                    if (wasHidden)
                        Owner.OnStateChanged(new DocumentChangedArgs(document, document.Info));
                }
            }
            else
                document = _registry.GetOrCreate(docCookie, false);

            if (cookieChanged && document != null)
                Owner.OnWindowShown(docCookie, document, frame);
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Recomputed on each read. It is null when the cookie is the MaxValue marker or no longer
        /// registered.
        /// </summary>
        public DocumentSession CurrentDocument
        {
            get { return _registry.GetOrCreate(_currentCookie, false); }
        }

        public IVsWindowFrame CurrentWindowFrame
        {
            get { return _currentWindowFrame; }
            private set { _currentWindowFrame = value; }
        }

        /// <summary>
        /// Clears the current markers only when the hidden cookie or frame is the current one.
        /// </summary>
        int IVsRunningDocTableEvents.OnAfterDocumentWindowHide(uint docCookie, IVsWindowFrame frame)
        {
            if (docCookie == _currentCookie)
                _currentCookie = uint.MaxValue;
            if (frame == CurrentWindowFrame)
                CurrentWindowFrame = null;

            DocumentSession document = _registry.GetOrCreate(docCookie, false);
            if (document != null)
            {
                document.SetFrameVisible(frame, false);
                // StateChanged is raised before removal, so its handlers can still find the
                // document by id. RemoveDocument then releases the text listener and raises the
                // document's own Closed event.
                if (!document.HasOpenFrames)
                {
                    Owner.OnStateChanged(new DocumentClosedArgs(document));
                    _registry.RemoveDocument(docCookie, document);
                }
            }
            // Raised for every hide, including untracked cookies, for which document is null.
            Owner.OnWindowHidden(docCookie, document, frame);
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Only unsubscribes. Documents still in the registry are not closed.
        /// </summary>
        public void Dispose()
        {
            _runningDocTable.UnadviseRunningDocTableEvents(_eventsCookie);
        }

        public TrackedDocument FindDocument(IVsTextLines lines)
        {
            return _registry.FindByTextLines(lines);
        }

        public TrackedDocument FindDocumentById(uint cookie)
        {
            return _registry.FindById(cookie);
        }
    }

    /// <summary>
    /// Pairs a document window frame with the document cookie read from its VSFPROPID_DocCookie
    /// property.
    /// </summary>
    private struct FrameRecord
    {
        public readonly IVsWindowFrame Frame;
        public readonly uint Id;

        public FrameRecord(IVsWindowFrame frame, uint id)
        {
            Frame = frame;
            Id = id;
        }
    }

    /// <summary>
    /// Both dictionaries are kept in step, and both are guarded by the lock on _byId.
    /// </summary>
    private class DocumentRegistry
    {
        private readonly Dictionary<uint, DocumentSession> _byId;
        private readonly Dictionary<IVsTextLines, DocumentSession> _byTextLines;
        private readonly DocumentTracker _owner;
        private IVsRunningDocumentTable _runningDocTable;

        public DocumentRegistry(DocumentTracker owner, IVsRunningDocumentTable runningDocTable)
        {
            _byTextLines = new Dictionary<IVsTextLines, DocumentSession>();
            _owner = owner;
            _runningDocTable = runningDocTable;
            // Seeds one session for each running document whose info could be read, keyed by Id,
            // which holds the document cookie.
            _byId = DataExtensions.ToOverridingDictionary<uint, DocumentSession>(EnumerateDocumentInfos().Select(info => new DocumentSession(owner, info)), doc => doc.Id, null);

            // Marks each open window's frame visible on its document. Frames whose cookie was not
            // seeded are skipped.
            foreach (FrameRecord frame in EnumerateWindowFrames())
                DataExtensions.GetOrDefault(_byId, frame.Id)?.SetFrameVisible(frame.Frame, true);

            // Only documents shown in a window and backed by a text buffer are kept
            foreach (KeyValuePair<uint, DocumentSession> entry in _byId.ToArray())
            {
                if (!entry.Value.HasOpenFrames || entry.Value.textLines == null)
                    _byId.Remove(entry.Key);
                else
                    _byTextLines[entry.Value.textLines] = entry.Value;
            }
        }

        /// <summary>
        /// Walks the table lazily, one cookie per Next call. It stops on failure or when nothing is
        /// fetched, and skips cookies whose info reads back with a null Path.
        /// </summary>
        public IEnumerable<DocumentInfo> EnumerateDocumentInfos()
        {
            IEnumRunningDocuments documents;
            ErrorHandler.ThrowOnFailure(_runningDocTable.GetRunningDocumentsEnum(out documents));
            uint[] cookies = new uint[1];
            uint fetched;
            while (ErrorHandler.Succeeded(documents.Next(1, cookies, out fetched)) && fetched == 1)
            {
                DocumentInfo info = LoadDocumentInfo(cookies[0]);
                if (info.Path == null)
                    continue;
                yield return info;
            }
        }

        /// <summary>
        /// Stops unless Next returns exactly S_OK with one frame, so S_FALSE ends the walk.
        /// </summary>
        public IEnumerable<FrameRecord> EnumerateWindowFrames()
        {
            IEnumWindowFrames frames;
            ErrorHandler.ThrowOnFailure(_owner._package.GetService<SVsUIShell, IVsUIShell>().GetDocumentWindowEnum(out frames));
            IVsWindowFrame[] buffer = new IVsWindowFrame[1];
            uint fetched;
            while (frames.Next(1, buffer, out fetched) == VSConstants.S_OK && fetched == 1)
            {
                IVsWindowFrame frame = buffer[0];
                object value;
                // Frames with no readable cookie, or with a value that cannot convert to uint, are
                // skipped instead of ending the enumeration.
                if (ErrorHandler.Failed(frame.GetProperty((int)__VSFPROPID.VSFPROPID_DocCookie, out value)) || value == null)
                    continue;

                uint cookie;
                try
                {
                    cookie = Convert.ToUInt32(value);
                }
                catch
                {
                    continue;
                }
                yield return new FrameRecord(frame, cookie);
            }
        }

        /// <summary>
        /// Looks up under the lock and then builds any new session outside it. It rechecks under
        /// the lock, so if another creator registered the cookie first, its session is returned and
        /// both indexes point to one object. The result is null when the table has no info for the
        /// cookie or the doc data has no text buffer, so such documents are never registered. With
        /// create false, this is a plain lookup.
        /// </summary>
        public DocumentSession GetOrCreate(uint cookie, bool create)
        {
            DocumentSession document;
            lock (_byId)
                document = DataExtensions.GetOrDefault(_byId, cookie);

            if (document == null && create)
            {
                DocumentInfo info = LoadDocumentInfo(cookie);
                if (info.Path == null)
                    return null;
                document = new DocumentSession(_owner, info);
                if (document.textLines == null)
                    return null;

                lock (_byId)
                {
                    DocumentSession existing;
                    if (_byId.TryGetValue(cookie, out existing))
                        document = existing;
                    else
                    {
                        _byId[cookie] = document;
                        if (document.textLines != null)
                            _byTextLines[document.textLines] = document;
                    }
                }
            }
            return document;
        }

        /// <summary>
        /// Reads the path from the table each time instead of using the cached FilePath. The result
        /// is null when the lookup fails.
        /// </summary>
        public string GetFilePath(uint cookie)
        {
            return LoadDocumentInfo(cookie).Path;
        }

        /// <summary>
        /// On failure this returns default, and callers treat its null Path as "not found". The
        /// IUnknown pointer from the table is turned into a managed object for DocData.
        /// </summary>
        public DocumentInfo LoadDocumentInfo(uint cookie)
        {
            uint flags, readLocks, editLocks;
            string path;
            IVsHierarchy hierarchy;
            uint itemId;
            using (UnknownHandle docData = new UnknownHandle())
            {
                if (ErrorHandler.Failed(_runningDocTable.GetDocumentInfo(cookie, out flags, out readLocks, out editLocks, out path, out hierarchy, out itemId, out docData.Pointer)))
                    return default(DocumentInfo);
                return new DocumentInfo(path, cookie, Marshal.GetObjectForIUnknown(docData.Pointer), hierarchy, itemId);
            }
        }

        /// <summary>
        /// Removes the session from both indexes under the lock, then calls Close outside it so
        /// Closed handlers do not run while the lock is held.
        /// </summary>
        public void RemoveDocument(uint cookie, DocumentSession document)
        {
            lock (_byId)
            {
                _byId.Remove(cookie);
                if (document.textLines != null)
                    _byTextLines.Remove(document.textLines);
            }
            document.Close();
        }

        public DocumentSession[] GetAllDocuments()
        {
            lock (_byId)
                return _byId.Values.ToArray();
        }

        public DocumentSession FindByTextLines(IVsTextLines lines)
        {
            // Needed because a Dictionary lookup with a null key throws.
            if (lines == null)
                return null;
            lock (_byId)
                return DataExtensions.GetOrDefault(_byTextLines, lines);
        }

        public TrackedDocument FindById(uint cookie)
        {
            lock (_byId)
                return DataExtensions.GetOrDefault(_byId, cookie);
        }
    }

    /// <summary>
    /// Wraps one document's text buffer. It gives callers the path, dirty state, text access and
    /// save, close and rename notifications.
    /// </summary>
    public class TrackedDocument : DocumentKey, ITrackable, IDocumentHost
    {
        private DocumentTracker _tracker;
        /// <summary>
        /// Null when the doc data offers no text buffer. The members that call into it assume it is
        /// present.
        /// </summary>
        public readonly IVsTextLines textLines;
        private DocumentPath _filePath;
        /// <summary>
        /// Holds the running document table cookie, taken from DocumentInfo.ItemId.
        /// </summary>
        public readonly uint Id;
        private DocumentBackendHost _options;
        private readonly DocumentMetadata _decorations;
        private LineListener _lineListener;
        /// <summary>
        /// The set of frames where this document is shown. Because it is a set, repeat shows of the
        /// same frame count once.
        /// </summary>
        private HashSet<IVsWindowFrame> _openFrames = new HashSet<IVsWindowFrame>();

        public event DocumentEventHandler<DocumentKey> Saved;
        public event DocumentEventHandler<DocumentKey> Closed;
        public event ChangeEventHandler<DocumentKey, PathChangedArgs> PathChanged;

        public DocumentPath FilePath
        {
            get { return _filePath; }
            private set { _filePath = value; }
        }

        public ITrackable AsTrackable()
        {
            return this;
        }

        DocumentKey ITrackable.Key
        {
            get { return this; }
        }

        /// <summary>
        /// The getter maps the buffer's language service GUID to a registered service. It returns
        /// null if there is no buffer, the call fails, or no service is registered. The setter
        /// writes the GUID of the value's type, or an empty GUID for null.
        /// </summary>
        public LanguageService LanguageService
        {
            get
            {
                if (textLines == null)
                    return null;
                Guid id;
                if (ErrorHandler.Failed(textLines.GetLanguageServiceID(out id)))
                    return null;
                return DataExtensions.GetOrDefault(_tracker._languageServices, id);
            }
            set
            {
                IVsTextLines lines = textLines;
                if (lines == null)
                    return;
                Guid id = value?.GetType().GUID ?? default(Guid);
                lines.SetLanguageServiceID(ref id);
            }
        }

        public TrackedDocument(DocumentTracker tracker, DocumentInfo info)
        {
            _tracker = tracker;
            Id = info.ItemId;
            // Starts with a null TargetID. ChangePath carries the current TargetID into each new
            // path.
            FilePath = new DocumentPath(info.Path, null, default(bool?));
            textLines = info.TextLines;
        }

        public override string ToString()
        {
            return FilePath.ToString();
        }

        /// <summary>
        /// A null frame is ignored, and adding a frame that is already present leaves one entry.
        /// </summary>
        internal void SetFrameVisible(IVsWindowFrame frame, bool visible)
        {
            if (frame == null)
                return;
            if (visible)
            {
                _openFrames.Add(frame);
                return;
            }
            _openFrames.Remove(frame);
        }

        public bool HasOpenFrames
        {
            get { return _openFrames.Count > 0; }
        }

        protected void RaiseSaved()
        {
            Saved?.Invoke(this, EventArgs.Empty);
        }

        protected void RaiseClosed()
        {
            Closed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Null paths are ignored, so a failed path lookup during a rename keeps the old path.
        /// PathChanged receives both the old and the new path.
        /// </summary>
        protected void ChangePath(string newPath)
        {
            if (newPath == null)
                return;
            DocumentPath oldPath = FilePath;
            FilePath = new DocumentPath(newPath, FilePath.TargetID, default(bool?));
            PathChanged?.Invoke(this, new PathChangedArgs(oldPath, FilePath));
        }

        public DocumentBackendHost Options
        {
            get { return _options; }
            set { _options = value; }
        }

        /// <summary>
        /// True only when the buffer implements IVsPersistDocData and reports dirty. A failed query
        /// reads as clean.
        /// </summary>
        public bool IsDirty
        {
            get
            {
                IVsPersistDocData docData = textLines as IVsPersistDocData;
                int dirty;
                if (docData != null && ErrorHandler.Succeeded(docData.IsDocDataDirty(out dirty)) && dirty != 0)
                    return true;
                return false;
            }
        }

        public DocumentMetadata Decorations
        {
            get { return _decorations; }
        }

        /// <summary>
        /// The first subscriber creates the listener, which advises the buffer's connection point;
        /// later subscribers reuse it. Removing handlers does not unadvise. Only
        /// ReleaseLinesListener, called from Close, does.
        /// </summary>
        public event Action<ChangeRange> TextChanged
        {
            add
            {
                if (_lineListener == null)
                    _lineListener = new LineListener(textLines);
                _lineListener.LineChanged += value;
            }
            remove
            {
                if (_lineListener != null)
                    _lineListener.LineChanged -= value;
            }
        }

        protected void ReleaseLinesListener()
        {
            ActionDisposable.DisposeAndNull(ref _lineListener);
        }

        public int LineCount
        {
            get
            {
                int count;
                // Throws on failure, unlike IsDirty, which treats a failure as clean.
                ErrorHandler.ThrowOnFailure(textLines.GetLineCount(out count));
                return count;
            }
        }

        public int GetLineLength(int line)
        {
            int length;
            ErrorHandler.ThrowOnFailure(textLines.GetLengthOfLine(line, out length));
            return length;
        }

        public string GetText(SourceRange range)
        {
            string text;
            // The range start is inclusive and its end exclusive. These match the start and end
            // arguments of GetLineText.
            ErrorHandler.ThrowOnFailure(textLines.GetLineText(range.InclusiveStart.Line, range.InclusiveStart.CharOffset, range.ExclusiveEnd.Line, range.ExclusiveEnd.CharOffset, out text));
            return text;
        }

        /// <summary>
        /// Null edit text becomes empty. For text edits, line breaks are made to match the buffer:
        /// "a\r\nb" becomes "a\nb" for a "\n" buffer and "a\r\nb" for a "\r\n" buffer. Any other
        /// break style gets plain "\n". If reading the break throws, the text is left as given.
        /// </summary>
        public void ReplaceText(ExtractedEdit edit)
        {
            string text = edit.Text ?? "";
            if (edit.Kind == EditKind.Text)
            {
                // Match the line endings already used in the buffer
                string lineBreak = null;
                try
                {
                    if (edit.Range.InclusiveStart.Line >= LineCount - 1)
                        lineBreak = LineTextHelper.GetLineBreak(textLines, 0);
                    else
                        lineBreak = LineTextHelper.GetLineBreak(textLines, edit.Range.InclusiveStart.Line);
                }
                catch
                {
                }

                if (lineBreak != null)
                {
                    text = text.Replace("\r\n", "\n");
                    if (lineBreak == "\r\n")
                        text = text.Replace("\n", "\r\n");
                }
            }

            // The BSTR is freed in finally even when ReplaceLines fails. text.Length counts UTF-16
            // characters, which is the unit the BSTR holds.
            IntPtr bstr = Marshal.StringToBSTR(text);
            try
            {
                // The one-element TextSpan array receives the changed span, which is discarded.
                ErrorHandler.ThrowOnFailure(textLines.ReplaceLines(edit.Range.InclusiveStart.Line, edit.Range.InclusiveStart.CharOffset, edit.Range.ExclusiveEnd.Line, edit.Range.ExclusiveEnd.CharOffset, bstr, text.Length, new TextSpan[1]));
            }
            finally
            {
                Marshal.FreeBSTR(bstr);
            }
        }

        /// <summary>
        /// Subscribes to the buffer's IVsTextLinesEvents through its COM connection point and turns
        /// line changes into ChangeRange values.
        /// </summary>
        private class LineListener : IVsTextLinesEvents, IDisposable
        {
            private readonly IConnectionPoint _connectionPoint;
            private readonly uint _cookie;

            public event Action<ChangeRange> LineChanged;

            public LineListener(IVsTextLines lines)
            {
                Guid eventsId = typeof(IVsTextLinesEvents).GUID;
                ((IConnectionPointContainer)lines).FindConnectionPoint(ref eventsId, out _connectionPoint);
                // The cookie is kept so Dispose can unadvise this same subscription.
                _connectionPoint.Advise(this, out _cookie);
            }

            public void OnChangeLineText(TextLineChange[] changes, int last)
            {
                TextLineChange change = changes[0];
                SourceCoordinates start = new SourceCoordinates(change.iStartLine, change.iStartIndex);
                SourceCoordinates oldEnd = new SourceCoordinates(change.iOldEndLine, change.iOldEndIndex);
                SourceCoordinates newEnd = new SourceCoordinates(change.iNewEndLine, change.iNewEndIndex);
                LineChanged?.Invoke(new ChangeRange(start, oldEnd, newEnd));
            }

            public void OnChangeLineAttributes(int firstLine, int lastLine)
            {
            }

            public void Dispose()
            {
                _connectionPoint?.Unadvise(_cookie);
            }
        }
    }

    /// <summary>
    /// Exposes the base class's protected save, close and rename hooks to the watcher and registry,
    /// and keeps the DocumentInfo it was built from.
    /// </summary>
    private class DocumentSession : TrackedDocument
    {
        public readonly DocumentInfo Info;

        public DocumentSession(DocumentTracker tracker, DocumentInfo info)
            : base(tracker, info)
        {
            Info = info;
        }

        /// <summary>
        /// The listener is released before Closed is raised, so Closed handlers no longer receive
        /// text changes.
        /// </summary>
        public void Close()
        {
            ReleaseLinesListener();
            RaiseClosed();
        }

        public void NotifySaved()
        {
            RaiseSaved();
        }

        public void RenameTo(string newPath)
        {
            ChangePath(newPath);
        }
    }
}
