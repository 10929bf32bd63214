/*
 * Places quick-action markers in an editor buffer and shows their action menus. Markers come from
 * two sources, each kept separately. UpdateMarkers posts a rebuild onto a captured synchronization
 * context, and that rebuild replaces the whole markers list, which is guarded by lck. AddMarker,
 * RemoveMarker and ResetMarkerSpan manage single markers by key in errorMarkers, which is guarded
 * by locking the dictionary itself. ShowSmartTag finds the MarkerClient for an editor marker in
 * either collection, builds smart-tag data from the marker's current span, and opens a tip window
 * whose menu commands run the marker's proposals.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// Adds support for quick actions (smart tags) to the text editor
/// </summary>
class QuickActionMarkers : IMarkerProvider
{
    /// <summary>
    /// Added to the options of UpdateSmartTagWindow when the tag is shown from the keyboard.
    /// </summary>
    const uint ViaKeyboardFlag = 16;

    private IMarkerHost host;
    private readonly IVsTextLines buffer;
    private readonly SynchronizationContext context;
    private readonly object lck = new object();

    /// <summary>
    /// Markers created from the spans passed to the last UpdateMarkers() call
    /// </summary>
    private List<MarkerClient> markers = new List<MarkerClient>();

    /// <summary>
    /// Markers that were added individually, by their key
    /// </summary>
    private Dictionary<MarkerKey, MarkerClient> errorMarkers = new Dictionary<MarkerKey, MarkerClient>();

    /// <summary>
    /// Marker that implements marker-related UI in the text editor (e.g. detects user clicking the action button) 
    /// </summary>
    private class MarkerClient : IVsTextMarkerClient, IDisposable
    {
        /// <summary>
        /// Null until SetStreamMarker links the editor marker, and null again after Dispose, so
        /// every use checks it first.
        /// </summary>
        IVsTextStreamMarker marker;
        private readonly MarkerKey key;
        private QuickActionMarkers owner;
        const string menuText = "Quick Actions";
        private List<ISuggestedAction> proposals = new List<ISuggestedAction>();

        public MarkerClient(MarkerKey key, QuickActionMarkers owner)
        {
            this.key = key;
            this.owner = owner;
            // The proposals are copied once, at construction, from the key's b_2() result. Menu
            // item i always refers to proposals[i].
            this.proposals.AddRange(key.b_2());
        }

        #region IVsTextMarkerClient Members

        public int ExecMarkerCommand(IVsTextMarker pMarker, int iItem)
        {
            // An index outside the proposal list returns E_FAIL and runs nothing.
            if (iItem < 0 || iItem >= proposals.Count)
                return VSConstants.E_FAIL;

            proposals[iItem].d_2();
            return VSConstants.S_OK;
        }

        public int GetMarkerCommandInfo(IVsTextMarker pMarker, int iItem, string[] bstrText, uint[] pcmdf)
        {
            // Only indexes 0 to 9 that also fall within the proposal list are described, so at
            // most ten proposals get menu text here. Any other index returns E_NOTIMPL.
            if (iItem >= 0 && iItem <= 9 && iItem < this.proposals.Count)
            {
                if(bstrText != null)
                    bstrText[0] = proposals[iItem].c_2();
                if (pcmdf != null)
                    pcmdf[0] = (UInt32)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED);
                return VSConstants.S_OK;
            }

            return VSConstants.E_NOTIMPL;
        }

        public int GetTipText(IVsTextMarker pMarker, string[] pbstrText)
        {
            if (pbstrText != null)
                pbstrText[0] = menuText;
            return VSConstants.S_OK;
        }

        public void MarkerInvalidated()
        {
        }

        public int OnAfterMarkerChange(IVsTextMarker pMarker)
        {
            return VSConstants.S_OK;
        }

        public void OnAfterSpanReload()
        {
        }

        public void OnBeforeBufferClose()
        {
        }

        public void OnBufferSave(string pszFileName)
        {
        }

        #endregion

        internal void SetStreamMarker(IVsTextStreamMarker streamMarker)
        {
            this.marker = streamMarker;
        }

        /// <summary>
        /// Deletes all the proper marker client indicators
        /// </summary>
        public void Dispose()
        {
            if (marker != null)
            {
                // The marker is invalidated before the client is unadvised, and the field is then
                // cleared so a second Dispose does nothing.
                marker.Invalidate();
                marker.UnadviseClient();
                marker = null;
            }
        }


        /// <summary>
        /// Modifies marker span after text changes are made to it.
        /// </summary>
        /// <param name="errorSpan"></param>
        internal void ResetSpan(TextSpan2 errorSpan)
        {
            // The field is read once into a local so that a concurrent Dispose cannot null it
            // between the check and the call.
            var m = marker;
            if(m != null)
                m.ResetSpan(errorSpan.b, errorSpan.a);
        }

        /// <summary>
        /// Check if this marker corresponds to a given span object
        /// </summary>
        /// <param name="qickActionMarker"></param>
        /// <returns></returns>
        public bool IsMarker(IVsTextStreamMarker qickActionMarker)
        {
            return marker == qickActionMarker;
        }

        /// <summary>
        /// Construct IVsSmartTagData to be passed to IVsSmartTagTipWindow
        /// </summary>
        /// <param name="languageService"></param>
        /// <returns></returns>
        internal IVsSmartTagData CreateSmartTagData(CppLanguageService2 languageService)
        {
            var m = marker;
            if (m == null)
                return null;

            int offset, length;
            // The span is read from the marker at call time, so it reflects edits made since the
            // marker was created. If that query fails, no smart tag is shown.
            if (ErrorHandler.Failed(m.GetCurrentSpan(out offset, out length)))
                return null;

            return new SmartTagData(offset, length, languageService, proposals, owner);
        }

        /// <summary>
        /// Refresh the UI for this marker
        /// </summary>
        internal void Invalidate()
        {
            var m = marker;
            if (m != null)
                m.Invalidate();
        }

        private class SmartTagData : IVsSmartTagData, IOleCommandTarget
        {
            /// <summary>
            /// Menu command n in the language service's s2 command group maps to proposal n minus
            /// FirstProposalCommandId. For example, command 1538 selects proposals[2].
            /// </summary>
            const int QuickActionsMenuId = 4372;
            const uint FirstProposalCommandId = 1536;

            private readonly int offset;
            private readonly int length;
            private readonly CppLanguageService2 languageService;
            private QuickActionMarkers owner;
            /// <summary>
            /// This list is the same instance the owning MarkerClient holds, not a copy.
            /// </summary>
            private readonly List<ISuggestedAction> proposals;

            public SmartTagData(int offset, int length, CppLanguageService2 languageService, List<ISuggestedAction> proposals, QuickActionMarkers owner)
            {
                this.offset = offset;
                this.length = length;
                this.languageService = languageService;
                this.owner = owner;
                this.proposals = proposals;
            }

            public int GetContextMenuInfo(out Guid pClsid, out int pnID, out IOleCommandTarget ppCmdTrgt)
            {
                pClsid = languageService.s2;
                pnID = QuickActionsMenuId;
                // Returning this object as the command target routes the menu's commands to Exec
                // and QueryStatus below.
                ppCmdTrgt = this;
                return VSConstants.S_OK;
            }

            public int GetContextStream(out int piPos, out int piLength)
            {
                piPos = offset;
                piLength = length;
                return VSConstants.S_OK;
            }

            public int GetImageIndex(out int piIndex)
            {
                piIndex = 2;
                return VSConstants.S_OK;
            }

            public int GetTimerInterval(out int piInterval)
            {
                piInterval = 500;
                return VSConstants.S_OK;
            }

            public int GetTipText(out string pbstrText)
            {
                pbstrText = menuText;
                return VSConstants.S_OK;
            }

            public int IsLeftJustified(out int pfLeftJustify)
            {
                pfLeftJustify = 1;
                return VSConstants.S_OK;
            }

            public int OnDismiss()
            {
                return VSConstants.S_OK;
            }

            public int OnInvocation()
            {
                return VSConstants.S_OK;
            }

            public int UpdateView()
            {
                return VSConstants.S_OK;
            }

            public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
            {
                if(pguidCmdGroup == languageService.s2 && nCmdID >= FirstProposalCommandId)
                {
                    var idx = (int)nCmdID - (int)FirstProposalCommandId;
                    // A command below FirstProposalCommandId, a command past the last proposal, or
                    // a command from another group all return E_INVALIDARG.
                    if (idx < this.proposals.Count)
                    {
                        this.proposals[idx].d_2();
                        return VSConstants.S_OK;
                    }
                }

                return VSConstants.E_INVALIDARG;
            }

            public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
            {
                // A request for another command group returns S_OK without setting any flags.
                if (prgCmds == null)
                    return VSConstants.E_POINTER;

                if (pguidCmdGroup == languageService.s2)
                {
                    for (int i = 0; i < prgCmds.Length; i++)
                    {
                        if (prgCmds[i].cmdID >= FirstProposalCommandId)
                        {
                            var idx = (int)prgCmds[i].cmdID - (int)FirstProposalCommandId;
                            if (idx < this.proposals.Count)
                            {
                                prgCmds[i].cmdf = (uint)OLECMDF.OLECMDF_ENABLED | (uint)OLECMDF.OLECMDF_SUPPORTED;

                                if (prgCmds.Length == 1 && pCmdText != IntPtr.Zero) //Our text update is ignored if we use 2 prgCmds
                                {
                                    var buf = proposals[idx].c_2();
                                    // pCmdText is an OLECMDTEXT: flags at offset 0, cwActual at 4,
                                    // cwBuf at 8 and the characters from 12. The text is cut to
                                    // fit cwBuf including the terminator. With "Fix" and cwBuf
                                    // 100, four slots are used: three characters plus a zero at
                                    // offset 12 + 3 * 2 = 18. With cwBuf 3, only "Fi" is copied.
                                    var maxBufLen = Math.Min(buf.Length + 1, System.Runtime.InteropServices.Marshal.ReadInt32(pCmdText, 8));
                                    System.Runtime.InteropServices.Marshal.Copy(buf.ToCharArray(), 0, pCmdText + 12, maxBufLen - 1);
                                    System.Runtime.InteropServices.Marshal.WriteInt32(pCmdText, 4, maxBufLen);
                                    if (maxBufLen > 0)
                                        System.Runtime.InteropServices.Marshal.WriteInt16(pCmdText, 12 + (maxBufLen - 1) * 2, 0);
                                    // Flag value 1 marks the returned text as the command name.
                                    System.Runtime.InteropServices.Marshal.WriteInt32(pCmdText, 0, 1);
                                }
                            }
                        }
                    }
                }

                return VSConstants.S_OK;
            }
        }
    }

    private sealed class RefreshContext
    {
        public QuickActionMarkers owner;
        public IEnumerable<ITrackedSpan> markers;

        /// <summary>
        /// Runs on the captured context and rebuilds the markers list from the spans passed to
        /// UpdateMarkers.
        /// </summary>
        internal void Run(object state)
        {
            try
            {
                List<MarkerClient> oldMarkers;
                // The old list is swapped for a fresh empty one under the lock. Lookups then see
                // either the old set or the growing new one, and the old markers are disposed
                // outside the lock.
                lock (owner.lck)
                    oldMarkers = Interlocked.Exchange(ref owner.markers, new List<MarkerClient>());

                foreach (var m in oldMarkers)
                    m.Dispose();

                foreach (var span in markers)
                {
                    var handler = new SpanChangeHandler();
                    var range = new TextSpan2 { b = span.k_4(), a = span.p() };
                    // A span whose marker cannot be created is skipped, and no handler is attached
                    // to it.
                    handler.marker = owner.ConstructAndInitializeMarker(range, span);
                    if (handler.marker != null)
                    {
                        // The handler is handed to the span. When it is invoked, it invalidates
                        // only this marker so the editor redraws it.
                        span.s(new EventHandler(handler.OnSpanChanged));
                        lock (owner.lck)
                            owner.markers.Add(handler.marker);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure during the rebuild is passed to the attached host, or dropped when
                // no host is attached. Markers added before the failure stay in the list.
                var h = owner.host;
                if (h != null)
                    h.k(ex);
            }
        }
    }

    private sealed class SpanChangeHandler
    {
        public MarkerClient marker;

        internal void OnSpanChanged(object sender, EventArgs e)
        {
            marker.Invalidate();
        }
    }


    public QuickActionMarkers(IVsTextLines buffer)
    {
        this.buffer = buffer;
        // SynchronizationContext.Current is null on a thread that has no context yet. Creating a
        // WinForms control installs a WinForms context on the thread, and that context stays
        // installed after the control is disposed.
        if (SynchronizationContext.Current == null)
        {
            //empty implementation of SynchronizationContext can't post messages
            //we need to ensure that there is a control created in this thread.
            using (var c = new Control())
            {
                c.CreateControl();
                this.context = SynchronizationContext.Current;
            }
        }

        this.context = SynchronizationContext.Current;
    }

    #region IMarkerProvider interface

    public void Attach(IMarkerHost host)
    {
        this.host = host;
        host.h(this);
    }

    public void Detach()
    {
        if (this.host != null)
            this.host.e();
        this.host = null;
    }

    #endregion

    public void UpdateMarkers(IEnumerable<ITrackedSpan> spans)
    {
        var inform = new RefreshContext();
        inform.owner = this;
        inform.markers = spans;
        // A null span list or a missing context makes the call do nothing, which also leaves the
        // existing markers in place.
        if (inform.markers == null)
            return;
        if (this.context == null)
            return;
        // The rebuild is posted rather than run directly, so it executes later on the context's
        // thread and this call returns at once.
        this.context.Post(new SendOrPostCallback(inform.Run), null);
    }

    private MarkerClient ConstructAndInitializeMarker(TextSpan2 changedRegion, MarkerKey e)
    {
        // Markers can only be created when the buffer also implements IVsTextStream. Otherwise
        // every marker request yields null.
        var stream = (buffer as IVsTextStream);
        if (stream == null)
            return null;

        // The key's r_2() result picks the marker type: true gives MARKER_SMARTTAG_ERROR and false
        // gives MARKER_SMARTTAG_FACTOID.
        var allowedTypes = e.r_2() ? MARKERTYPE2.MARKER_SMARTTAG_ERROR : MARKERTYPE2.MARKER_SMARTTAG_FACTOID;

        var createdMarker = new IVsTextStreamMarker[1];
        // The client must exist before CreateStreamMarker because the editor takes it as the
        // marker's client. SetStreamMarker then links the created marker back to the client.
        var marker = new MarkerClient(e, this);
        if (ErrorHandler.Failed(stream.CreateStreamMarker((int)allowedTypes, changedRegion.b, changedRegion.a, marker, createdMarker)) || createdMarker[0] == null)
        {
            return null;
        }

        marker.SetStreamMarker(createdMarker[0]);
        return marker;
    }

    public void RemoveMarker(MarkerKey info)
    {
        MarkerClient marker;
        // The entry is removed under the lock, and the editor marker is released after the lock is
        // dropped.
        lock (this.errorMarkers)
        {
            if (!errorMarkers.TryGetValue(info, out marker))
                return;
            errorMarkers.Remove(info);
        }

        marker.Dispose();
    }

    public void AddMarker(MarkerKey info, TextSpan2 errorSpan)
    {
        // The marker is created before the lock is taken so that the editor call does not run
        // while the dictionary is locked.
        var ptr = ConstructAndInitializeMarker(errorSpan, info);
        if (ptr == null)
            return;

        bool removeNewMarker = false;
        lock (this.errorMarkers)
        {
            // For a duplicate key the existing marker wins. The newly created marker is disposed,
            // so each key has at most one live marker.
            if (this.errorMarkers.ContainsKey(info))
                removeNewMarker = true;
            else
                this.errorMarkers[info] = ptr;
        }

        if (removeNewMarker)
            ptr.Dispose();
    }

    public void ResetMarkerSpan(MarkerKey info, TextSpan2 errorSpan, bool unused)
    {
        MarkerClient marker;
        lock (this.errorMarkers)
        {
            if (!this.errorMarkers.TryGetValue(info, out marker))
                return; //ignore scanner update that describes a previously removed information
        }

        // The span is reset after the lock is released. A marker removed concurrently has a null
        // stream marker, so the reset does nothing.
        marker.ResetSpan(errorSpan);
    }

    internal void ShowSmartTag(CppLanguageService2 languageService, IVsTextStreamMarker qickActionMarker, IVsTextViewEx view, bool viaKeyboard)
    {
        // Each failed step below (no view, an unknown marker, an unreadable span, no registry, or
        // failed window creation) returns without showing anything.
        if (view == null)
            return;

        MarkerClient actionMarker = FindMarker(qickActionMarker);
        if (actionMarker == null)
            return;

        var smartTagData = actionMarker.CreateSmartTagData(languageService);
        if (smartTagData == null)
            return;

        var localRegistry = (ILocalRegistry)languageService.GetService(typeof(SLocalRegistry));
        if (localRegistry == null)
            return;

        var gIID_IUnknown = VSConstants.IID_IUnknown;
        IntPtr ptr;
        // CreateInstance returns an IUnknown pointer holding one reference for the caller.
        if (ErrorHandler.Failed(localRegistry.CreateInstance(typeof(VsSmartTagTipWindowClass).GUID, null, ref gIID_IUnknown, 1u, out ptr)))
        {
            return;
        }

        IVsSmartTagTipWindow tipWindow;
        try
        {
            tipWindow = (IVsSmartTagTipWindow)Marshal.GetObjectForIUnknown(ptr);
        }
        finally
        {
            // GetObjectForIUnknown takes its own reference for the managed wrapper, so releasing
            // the pointer here balances the reference from CreateInstance even if the cast throws.
            Marshal.Release(ptr);
        }

        tipWindow.SetSmartTagData(smartTagData);
        uint options = 0;

        if (viaKeyboard)
            options |= ViaKeyboardFlag;

        view.UpdateSmartTagWindow(tipWindow, options);
    }

    /// <summary>
    /// Identify MarkerClient by an instance of IVsTextStreamMarker
    /// </summary>
    /// <param name="qickActionMarker"></param>
    /// <returns></returns>
    private MarkerClient FindMarker(IVsTextStreamMarker qickActionMarker)
    {
        if (qickActionMarker == null)
            return null;

        // Rebuilt markers are searched before keyed markers, each under its own lock, and the
        // match uses reference equality on the editor marker.
        lock (this.lck)
        {
            foreach (var m in markers)
            {
                if (m.IsMarker(qickActionMarker))
                    return m;
            }
        }

        lock (errorMarkers)
        {
            foreach (var m in this.errorMarkers.Values)
            {
                if (m.IsMarker(qickActionMarker))
                    return m;
            }
        }

        return null;
    }
}
