/*
 * Drives a Visual Studio "preview changes" dialog for a rename. GetRootChangesList builds a lazily
 * expanded tree of source, file and reference items from m_RR.Results. Selecting an item calls
 * RenderPreview, which loads that file's text into the preview buffer, puts a marker on each
 * occurrence and writes the new name over every checked, name-matching one. Toggling a check box
 * flips the entry and calls ApplyReferenceEdit, which swaps the text under that entry's marker in
 * place or re-renders the whole file. The engine shares the displayed path, view, highlighted
 * marker and marked entries across these calls, and ApplyChanges commits the rename through
 * m_RR.ApplyLocked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ZalmeZa.Editor.Suggestions;
using ZalmeZa.Editor.Coordinates;
using System.IO;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// The engine also acts as the marker client for every marker it creates, so Visual Studio sends
/// marker events here; all of those callbacks do nothing or return E_NOTIMPL.
/// </summary>
internal class RenamePreview : IVsPreviewChangesEngine, IVsTextMarkerClient
{
    /// <summary>
    /// Marker type for an ordinary occurrence; MoveCaretToMarker moves a marker to
    /// HighlightedMarkerType while the caret sits on it and sets it back here when another is
    /// chosen.
    /// </summary>
    const int PlainMarkerType = 34;
    const int HighlightedMarkerType = 33;

    /// <summary>
    /// Holds the found references, grouped by source and by file, plus the per-path occurrence
    /// lists that RenderPreview marks, and performs the final rename.
    /// </summary>
    RenameContext m_RR;
    /// <summary>
    /// The user-facing old name appears only in GetDescription; the short names are the exact texts
    /// swapped in the preview buffer and compared by ApplyReferenceEdit.
    /// </summary>
    string m_OldInitialName, m_OldShortName, m_NewShortName;
    EditorContext m_Backend;
    CppLanguageService.CppLanguageServiceObject m_Service;
    public readonly CppProjectEngine.Interfaces.ILanguageServiceImageList ImageList;
    /// <summary>
    /// Path whose text is in the preview buffer; RenderPreview skips the reload when asked for the
    /// same path without needsReload.
    /// </summary>
    string m_DisplayedPath;
    Microsoft.VisualStudio.TextManager.Interop.IVsTextView m_DisplayedView;
    /// <summary>
    /// Marker now shown as highlighted; cleared on each render because the markers of the previous
    /// render are released.
    /// </summary>
    IVsTextLineMarker m_HighlightMarker;
    /// <summary>
    /// Entries that received a marker in the current render, kept so the next render can release
    /// those markers.
    /// </summary>
    List<RenameContext.ReferenceEntry> m_DisplayedOccurences = new List<RenameContext.ReferenceEntry>();

    public RenamePreview(CppProjectEngine.Interfaces.PreviewChangesRequest Request, CppLanguageService.CppLanguageServiceObject Service)
    {
        m_RR = Request.References;
        m_OldInitialName = Request.OldUserFriendlyName;
        m_OldShortName = Request.OldShortName;
        m_NewShortName = Request.NewShortName;
        m_Backend = Request.Backend;
        m_Service = Service;
        ImageList = Service.ServiceWrapper.ImageList;
    }

    /// <summary>
    /// Removes single-group levels: one source with two files shows the two file items at the root,
    /// and one source with one file shows that file's references. A null array passes through
    /// unchanged.
    /// </summary>
    static IPreviewItem[] FlattenSingleGroup(IPreviewItem[] arr)
    {
        while (arr != null && arr.Length == 1 && arr[0] is IPreviewGroup)
            arr = (arr[0] as IPreviewGroup).Children;
        return arr;
    }

    /// <summary>
    /// Returns 0 once ApplyLocked has finished; an exception from ApplyLocked still propagates
    /// after the counter has been lowered.
    /// </summary>
    public int ApplyChanges()
    {
        try
        {
            // The file's count of renames in progress is raised for the duration of ApplyLocked
            // and lowered in finally, so an exception cannot leave it raised.
            Interlocked.Increment(ref m_Backend.RenamesInProgress);
            m_RR.ApplyLocked(m_Backend.CodeSense, m_NewShortName);
        }
        finally
        {
            Interlocked.Decrement(ref m_Backend.RenamesInProgress);
        }
        return 0;
    }

    public int GetConfirmation(out string bstrConfirmationText)
    {
        bstrConfirmationText = "Rename";
        return 0;
    }

    public int GetDescription(out string bstrDescription)
    {
        bstrDescription = String.Format("Rename '{0}' to '{1}'", m_OldInitialName, m_NewShortName);
        return 0;
    }

    public int GetHelpContext(out string pwszHelpContext)
    {
        pwszHelpContext = null;
        return VSConstants.E_NOTIMPL;
    }

    public int GetRootChangesList(out object ppRootList)
    {
        // Each reference source becomes a ProjectItem2; its file and reference children are built
        // only when the tree first asks for them.
        IPreviewItem[] arr = ArrayComparer.SelectToArray<RenameContext.ReferenceSource, IPreviewItem>(m_RR.Results.ToArray(), ToAafElement);
        arr = FlattenSingleGroup(arr);
        // The image list handle is passed down so every nested list draws from the same icons.
        ppRootList = new PreviewChangesList(arr, ImageList.RawHandle);
        return VSConstants.S_OK;
    }

    public int GetTextViewDescription(out string pbstrOutput)
    {
        pbstrOutput = "&Preview Code Changes:";
        return VSConstants.S_OK;
    }

    public int GetTitle(out string bstrTitleText)
    {
        bstrTitleText = String.Format("Rename '{0}' to '{1}'", m_OldShortName, m_NewShortName);
        return VSConstants.S_OK;
    }

    public int GetWarning(out string warningText, out int importance)
    {
        // A warning appears only when some matches have mismatching names; otherwise no warning
        // text and level None are returned.
        if (m_RR.UnclassifiedMatches() != 0)
        {
            warningText = string.Format("Found {0} references with mismatching names that will not be automatically renamed. Please review them carefully before committing the rename.", m_RR.UnclassifiedMatches());
            importance = (int)__PREVIEWCHANGESWARNINGLEVEL.PCWL_Warning;
            return VSConstants.S_OK;
        }

        warningText = null;
        importance = (int)__PREVIEWCHANGESWARNINGLEVEL.PCWL_None;
        return VSConstants.S_OK;
    }

    /// <summary>
    /// Bridges a Visual Studio marker to the marker type stored on reference entries; a null marker
    /// stays null.
    /// </summary>
    static RenameContext.ReferenceMarker WrapMarker(IVsTextLineMarker marker)
    {
        if (marker == null)
            return null;
        return new MarkerHandle(marker);
    }

    /// <summary>
    /// Yields null for null or for any marker that is not a MarkerHandle, which callers treat as
    /// "nothing to show".
    /// </summary>
    static IVsTextLineMarker UnwrapMarker(RenameContext.ReferenceMarker marker)
    {
        return (marker as MarkerHandle)?.Marker;
    }

    /// <summary>
    /// The view is recorded before the early return, so ApplyReferenceEdit can use it even when the
    /// same file was already shown.
    /// </summary>
    internal void RenderPreview(IVsTextView view, string path, bool needsReload = false)
    {
        m_DisplayedView = view;
        if (m_DisplayedPath == path && !needsReload)
            return;

        // Markers from the previous render are released through their entries before the list is
        // emptied, so stale markers do not outlive the text they pointed into.
        foreach (var kw in m_DisplayedOccurences)
            ActionDisposable.DisposeAndClear(ref kw.Marker);
        m_DisplayedOccurences.Clear();
        
        // The buffer is refilled from the source text that CodeSense returns, not from what the
        // preview showed before, so any earlier preview edits are discarded.
        var file = m_Backend.CodeSense.ReadSourceText(path);
        if (file == null)
            throw new Exception("Cannot fetch contents for " + path);

        Microsoft.VisualStudio.TextManager.Interop.IVsTextLines lines;
        if (ErrorHandler.Failed(view.GetBuffer(out lines)) || lines == null)
            throw new Exception("Cannot get IVsTextLines for refactoring view");
        // Lines are zero-based, so the range runs from (0,0) to the end of the last line; three
        // lines with a five-character last line give (0,0) to (2,5).
        lines.GetLineCount(out int lineCount);
        lines.GetLengthOfLine(lineCount - 1, out int lastLineLength);
        VsTextExtensions.ReplaceText(lines, new SourceCoordinates(0, 0), new SourceCoordinates(lineCount - 1, lastLineLength), file.Text);
        m_DisplayedPath = path;

        if (m_RR.OccurencesInFile.TryGetValue(path, out var arr))
        {
            foreach (var kw in arr)
            {
                var temp = new IVsTextLineMarker[1];
                // Each marker covers one line, from Column to Column+Length, and names this engine
                // as its client. Entries whose marker cannot be created are not added to the
                // displayed list.
                if (ErrorHandler.Succeeded(lines.CreateLineMarker(PlainMarkerType, kw.Location.Line, kw.Location.Column,
                    kw.Location.Line, kw.Location.Column + kw.Location.Length, this, temp)) && temp[0] != null)
                {
                    kw.Marker = WrapMarker(temp[0]);
                    m_DisplayedOccurences.Add(kw);
                }
            }

            // Walking backwards means that, if the entries are in document order, a replacement
            // never shifts an entry not yet processed. For "a+a" renamed to "bb", doing column 2
            // first gives "a+bb" and then "bb+bb"; going forward would first give "bb+a" and leave
            // column 2 pointing at "+".
            for (int i = arr.Count - 1; i >= 0; i--)
            {
                var kw = arr[i];
                // Unchecked entries and entries with mismatching names keep their old text in the
                // preview.
                if (kw.IsChecked && !kw.IsNameMismatch)
                    view.ReplaceTextOnLine(kw.Location.Line, kw.Location.Column,
                        kw.Location.Length, m_NewShortName, m_NewShortName.Length);
            }
        }

        // The previously highlighted marker was among those just released, so no highlight is
        // carried over.
        m_HighlightMarker = null;

        // Associates the refilled buffer with the language service type's GUID.
        var guid = typeof(CppLanguageService.CppLanguageServiceObject).GUID;
        lines.SetLanguageServiceID(ref guid);
    }

    public int ExecMarkerCommand(Microsoft.VisualStudio.TextManager.Interop.IVsTextMarker pMarker, int iItem)
    {
        return VSConstants.E_NOTIMPL;
    }

    public int GetMarkerCommandInfo(IVsTextMarker pMarker, int iItem, string[] pbstrText, uint[] pcmdf)
    {
        return VSConstants.E_NOTIMPL;
    }

    public int GetTipText(IVsTextMarker pMarker, string[] pbstrText = null)
    {
        return VSConstants.E_NOTIMPL;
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

    /// <summary>
    /// Uses the marker's current span, which follows edits made since it was created, rather than
    /// the entry's stored location. A null or foreign marker does nothing; otherwise the old
    /// highlight goes back to plain before this marker is highlighted.
    /// </summary>
    internal void MoveCaretToMarker(IVsTextView shownView, RenameContext.ReferenceMarker textMarker)
    {
        var marker = UnwrapMarker(textMarker);
        if (marker == null)
            return;
        TextSpan[] span = new TextSpan[1];
        if (ErrorHandler.Succeeded(marker.GetCurrentSpan(span)))
        {
            if (m_HighlightMarker != null)
                m_HighlightMarker.SetType(PlainMarkerType);
            shownView.SetCaretPos(span[0].iStartLine, span[0].iStartIndex);
            marker.SetType(HighlightedMarkerType);
            m_HighlightMarker = marker;
        }
    }

    /// <summary>
    /// Runs after a check box toggle; does nothing until a preview view has been rendered. Another
    /// file is rendered fresh, which already reflects the new check state. In the same file the
    /// text under the marker is swapped in place, and re-rendering is the fallback.
    /// </summary>
    internal void ApplyReferenceEdit(string path, RenameContext.ReferenceEntry displayedInfo)
    {
        if (m_DisplayedView == null)
            return;

        if (path != m_DisplayedPath)
        {
            RenderPreview(m_DisplayedView, path);
            MoveCaretToMarker(m_DisplayedView, displayedInfo.Marker);
            return;
        }

        if (displayedInfo.Marker != null)
        {
            TextSpan[] textSpan = new TextSpan[1];
            IVsTextLines lines;
            if (ErrorHandler.Succeeded(m_DisplayedView.GetBuffer(out lines)) && lines != null && ErrorHandler.Succeeded(UnwrapMarker(displayedInfo.Marker).GetCurrentSpan(textSpan)))
            {
                string existingText;
                // IsChecked has already been flipped by ToggleCheck, so a checked entry should
                // still show the old name. For "foo" renamed to "bar", checking expects "foo"
                // under the marker and writes "bar"; unchecking expects "bar" and restores "foo".
                string oldText = displayedInfo.IsChecked ? m_OldShortName : m_NewShortName;
                string newText = displayedInfo.IsChecked ? m_NewShortName : m_OldShortName;
                m_DisplayedView.GetTextStream(textSpan[0].iStartLine, textSpan[0].iStartIndex, 
                    textSpan[0].iEndLine, textSpan[0].iEndIndex, out existingText);

                if (existingText == oldText)
                {
                    VsTextExtensions.ReplaceText(lines, new SourceCoordinates(textSpan[0].iStartLine, textSpan[0].iStartIndex),
                        new SourceCoordinates(textSpan[0].iEndLine, textSpan[0].iEndIndex), newText);
                    return;
                }
            }
        }

        // Reached when there is no marker, the buffer or span cannot be read, or the text under
        // the marker is not what was expected; the reload rebuilds the file from source with every
        // checked entry applied, and the entry's marker is then the newly created one.
        RenderPreview(m_DisplayedView, path, true);
        MoveCaretToMarker(m_DisplayedView, displayedInfo.Marker);
    }

    /// <summary>
    /// One top-level tree item per reference source.
    /// </summary>
    IPreviewItem ToAafElement(RenameContext.ReferenceSource arg)
    {
        return new ProjectItem2(this, arg);
    }

    /// <summary>
    /// Shared tree-list behaviour over a fixed item array; any index at or beyond Items.Length
    /// returns E_INVALIDARG.
    /// </summary>
    class PreviewTreeListBase
    {
        internal readonly IPreviewItem[] Items;
        protected readonly IntPtr ImageListHandle;

        public PreviewTreeListBase(IPreviewItem[] items, IntPtr imageListHandle)
        {
            Items = items;
            ImageListHandle = imageListHandle;
        }

        public int GetDisplayData(uint index, VSTREEDISPLAYDATA[] pData)
        {
            if (index >= Items.Length)
                return VSConstants.E_INVALIDARG;
            if (pData == null || pData.Length < 1)
                return VSConstants.E_POINTER;

            pData[0].Image = pData[0].SelectedImage = (ushort)Items[index].ImageIndex;
            pData[0].hImageList = ImageListHandle;
            pData[0].Mask = 0x0A;
            // HighlightSpan is (start, length); file and source items return a default pair, whose
            // zero length skips the forced selection.
            KeyValuePair<int, int> span = Items[index].HighlightSpan;
            if (span.Value != 0)
            {
                pData[0].ForceSelectStart = (ushort)span.Key;
                pData[0].ForceSelectLength = (ushort)span.Value;
                pData[0].Mask |= 0x80;
            }
            // The item's check state is shifted left by 12 into the State field.
            pData[0].State = 0x10000 | ((uint)Items[index].CheckState << 12);
            return VSConstants.S_OK;
        }

        public int GetExpandable(uint index, out int pfExpandable)
        {
            if (index >= Items.Length)
            {
                pfExpandable = 0;
                return VSConstants.E_INVALIDARG;
            }
            pfExpandable = Items[index] is IPreviewGroup ? 1 : 0;
            return VSConstants.S_OK;
        }

        public int GetItemCount(out uint pCount)
        {
            pCount = (uint)Items.Length;
            return VSConstants.S_OK;
        }

        public int GetTextWithOwnership(uint index, VSTREETEXTOPTIONS tto, out string pbstrText)
        {
            if (index >= Items.Length)
            {
                pbstrText = null;
                return VSConstants.E_INVALIDARG;
            }
            pbstrText = Items[index].DisplayText;

            // Tabs in display text become single spaces.
            if (pbstrText != null)
                pbstrText = pbstrText.Replace('\t', ' ');
            return VSConstants.S_OK;
        }

        public int GetTipTextWithOwnership(uint index, VSTREETOOLTIPTYPE eTipType, out string pbstrText)
        {
            if (index >= Items.Length)
            {
                pbstrText = null;
                return VSConstants.E_INVALIDARG;
            }
            pbstrText = Items[index].ToolTipText;
            return VSConstants.S_OK;
        }

        public int OnClose(VSTREECLOSEACTIONS[] ptca)
        {
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Called when the user selects an item, so the preview view shows the item's file; a view
        /// argument that is not an IVsTextView is rejected.
        /// </summary>
        public int OnRequestSource(uint index, object pIUnknownTextView)
        {
            if (index >= Items.Length || !(pIUnknownTextView is IVsTextView))
                return VSConstants.E_INVALIDARG;

            Items[index].NavigateTo(pIUnknownTextView as IVsTextView);
            return VSConstants.S_OK;
        }

        /// <summary>
        /// The item decides both the toggle effect and which part of the tree must be refreshed.
        /// </summary>
        public int ToggleState(uint index, out uint ptscr)
        {
            if (index >= Items.Length)
            {
                ptscr = 0;
                return VSConstants.E_INVALIDARG;
            }
            ptscr = (uint)Items[index].ToggleCheck();
            return VSConstants.S_OK;
        }
    }

    /// <summary>
    /// List type returned for expanded levels through the simple preview interface; each expansion
    /// wraps the group's cached Children array in a new list.
    /// </summary>
    class ExpandedPreviewList : PreviewTreeListBase, IVsSimplePreviewChangesList
    {
        public ExpandedPreviewList(IPreviewItem[] elements, IntPtr imageHandle) : base(elements, imageHandle)
        {
        }

        /// <summary>
        /// Finds the group whose Children array is the same object as the list's Items. This works
        /// because FileItem and ProjectItem2 cache their Children, so each expansion wraps the
        /// identical array.
        /// </summary>
        public int LocateExpandedList(IVsSimplePreviewChangesList pList, out uint pItemIndex)
        {
            if (!(pList is PreviewTreeListBase)) { pItemIndex = UInt32.MaxValue; return VSConstants.E_INVALIDARG; }
            for(int i=0; i<Items.Length; i++)
            {
                if (Items[i] is IPreviewGroup && (Items[i] as IPreviewGroup).Children == (pList as PreviewTreeListBase).Items)
                {
                    pItemIndex = (uint)i;
                    return VSConstants.S_OK;
                }
            }
            pItemIndex = UInt32.MaxValue; return VSConstants.E_INVALIDARG;
        }

        public int GetExpandedList(uint index, out int pfExpandable, out IVsSimplePreviewChangesList ppExpanded)
        {
            if (index >= Items.Length)
            {
                pfExpandable = 0;
                ppExpanded = null;
                return VSConstants.E_INVALIDARG;
            }
            if (Items[index] is IPreviewGroup)
            {
                pfExpandable = 1;
                ppExpanded = new ExpandedPreviewList((Items[index] as IPreviewGroup).Children, ImageListHandle);
                return VSConstants.S_OK;
            }
            
            pfExpandable = 0;
            ppExpanded = null;
            return VSConstants.E_INVALIDARG;
        }
    }

    /// <summary>
    /// Root list type, also used for nested levels through the lite tree interface; its expansion
    /// and locate logic mirror ExpandedPreviewList.
    /// </summary>
    class PreviewChangesList : PreviewTreeListBase, IVsPreviewChangesList, IVsLiteTreeList
    {
        public PreviewChangesList(IPreviewItem[] elements, IntPtr imageHandle) : base(elements, imageHandle)
        {
        }

        public int GetExpandedList(uint index, out int pfExpandable, out IVsLiteTreeList ppExpanded)
        {
            if (index >= Items.Length)
            {
                pfExpandable = 0;
                ppExpanded = null;
                return VSConstants.E_INVALIDARG;
            }

            if (Items[index] is IPreviewGroup)
            {
                pfExpandable = 1;
                ppExpanded = new PreviewChangesList((Items[index] as IPreviewGroup).Children, ImageListHandle);
                return VSConstants.S_OK;
            }

            pfExpandable = 0;
            ppExpanded = null;
            return VSConstants.E_INVALIDARG;
        }

        public int GetFlags(out uint pdwFlags)
        {
            pdwFlags = 0;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Incremental list changes are never reported, and the update counters stay at zero.
        /// </summary>
        public int GetListChanges(ref uint pnumItems, VSTREELISTITEMCHANGE[] rgListChanges)
        {
            return VSConstants.E_FAIL;
        }

        public int GetText(uint index, VSTREETEXTOPTIONS tto, out string ptbstrText)
        {
            if (index >= Items.Length)
            {
                ptbstrText = null;
                return VSConstants.E_INVALIDARG;
            }
            ptbstrText = Items[index].DisplayText;

            if (ptbstrText != null)
                ptbstrText = ptbstrText.Replace('\t', ' ');
            return VSConstants.S_OK;
        }

        public int GetTipText(uint index, VSTREETOOLTIPTYPE eTipType, out string ptbstrText)
        {
            if (index >= Items.Length)
            {
                ptbstrText = null;
                return VSConstants.E_INVALIDARG;
            }
            ptbstrText = Items[index].ToolTipText;
            return VSConstants.S_OK;
        }

        public int LocateExpandedList(IVsLiteTreeList pList, out uint pItemIndex)
        {
            if (!(pList is PreviewTreeListBase)) { pItemIndex = UInt32.MaxValue; return VSConstants.E_INVALIDARG; }
            for (int i = 0; i < Items.Length; i++)
            {
                if (Items[i] is IPreviewGroup && (Items[i] as IPreviewGroup).Children == (pList as PreviewTreeListBase).Items)
                {
                    pItemIndex = (uint)i;
                    return VSConstants.S_OK;
                }
            }
            pItemIndex = UInt32.MaxValue; return VSConstants.E_INVALIDARG;
        }

        public int UpdateCounter(out uint pCurUpdate, out uint pUpdateToSync)
        {
            pCurUpdate = 0;
            pUpdateToSync = 0;
            return VSConstants.S_OK;
        }
    }

    /// <summary>
    /// Leaf for a single occurrence; toggling it changes the entry shared with the RenameContext,
    /// so both the preview and the final rename see the new state.
    /// </summary>
    class ReferenceItem : IPreviewItem
    {
        RenamePreview m_Engine;
        RenameContext.ReferenceEntry m_Entry;
        string m_OwningPath;

        public ReferenceItem(RenamePreview engine, RenameContext.ReferenceEntry entry, string path)
        {
            m_Engine = engine;
            m_Entry = entry;
            m_OwningPath = path;
        }

        public string DisplayText => m_Entry.Location.Text;

        public string ToolTipText => m_Entry.Location.Text;

        public int ImageIndex
        {
            get
            {
                // Occurrences with mismatching names get the warning icon; all others get the
                // reference icon.
                SpecialCategoryIcon icon = m_Entry.IsNameMismatch ? SpecialCategoryIcon.Warning : SpecialCategoryIcon.Reference;
                return m_Engine.m_Service.ServiceWrapper.ImageList.GetIndexOfKnownImage(new EnumSelection(icon));
            }
        }

        public __PREVIEWCHANGESITEMCHECKSTATE CheckState
        {
            get
            {
                // Mismatched entries report no check state, even when IsChecked is set.
                if (m_Entry.IsNameMismatch)
                    return __PREVIEWCHANGESITEMCHECKSTATE.PCCS_None;
                if (m_Entry.IsChecked)
                    return __PREVIEWCHANGESITEMCHECKSTATE.PCCS_Checked;
                return __PREVIEWCHANGESITEMCHECKSTATE.PCCS_Unchecked;
            }
        }

        /// <summary>
        /// The occurrence's column and length become the highlight span for its display text.
        /// </summary>
        public KeyValuePair<int, int> HighlightSpan => new KeyValuePair<int, int>(m_Entry.Location.Column, m_Entry.Location.Length);

        public void NavigateTo(IVsTextView shownView)
        {
            m_Engine.RenderPreview(shownView, m_OwningPath, false);
            m_Engine.MoveCaretToMarker(shownView, m_Entry.Marker);
        }

        /// <summary>
        /// The flag is flipped before ApplyReferenceEdit, which relies on the new value to choose
        /// the old and new text; parents and children are refreshed so the tree redraws.
        /// </summary>
        public _VSTREESTATECHANGEREFRESH ToggleCheck()
        {
            m_Entry.IsChecked = !m_Entry.IsChecked;
            m_Engine.ApplyReferenceEdit(m_OwningPath, m_Entry);
            return _VSTREESTATECHANGEREFRESH.TSCR_PARENTSCHILDREN;
        }
    }

    /// <summary>
    /// Groups one file's entries; m_Mode is the owning source's kind and decides whether mismatched
    /// entries are listed.
    /// </summary>
    class FileItem : IPreviewItem, IPreviewGroup
    {
        RenamePreview m_Engine;
        KeyValuePair<string, List<RenameContext.ReferenceEntry>> m_File;
        SymbolKind m_Mode;

        public FileItem(RenamePreview engine, KeyValuePair<string, List<RenameContext.ReferenceEntry>> file, SymbolKind mode)
        {
            m_Engine = engine;
            m_File = file;
            m_Mode = mode;
        }

        public string DisplayText => Path.GetFileName(PathUtilities2.HumanFriendlyTrimmedPath(m_File.Key));

        public string ToolTipText => PathUtilities2.HumanFriendlyTrimmedPath(m_File.Key);

        public int ImageIndex => m_Engine.m_Service.ServiceWrapper.ImageList.GetIndexOfKnownImage(new EnumSelection(SpecialCategoryIcon.File));

        public __PREVIEWCHANGESITEMCHECKSTATE CheckState => __PREVIEWCHANGESITEMCHECKSTATE.PCCS_None;

        public KeyValuePair<int, int> HighlightSpan => new KeyValuePair<int, int>();

        public void NavigateTo(IVsTextView shownView)
        {
            m_Engine.RenderPreview(shownView, m_File.Key, false);
        }

        public _VSTREESTATECHANGEREFRESH ToggleCheck()
        {
            return _VSTREESTATECHANGEREFRESH.TSCR_NONE;
        }

        IPreviewItem[] m_Children;

        /// <summary>
        /// Built once and cached. For Declaration and Reference kinds, entries with mismatching
        /// names are left out; every other kind lists all entries.
        /// </summary>
        public IPreviewItem[] Children
        {
            get
            {
                if (m_Children != null)
                    return m_Children;
                if (m_Mode == SymbolKind.Declaration || m_Mode == SymbolKind.Reference)
                    return m_Children = ArrayComparer.ToArrayCopy(ArrayComparer.SelectWhereLazy<RenameContext.ReferenceEntry, ReferenceItem>(m_File.Value, CreateItem, x => !x.IsNameMismatch));

                return m_Children = ArrayComparer.SelectToArray<RenameContext.ReferenceEntry, ReferenceItem>(m_File.Value.ToArray(), CreateItem);
            }
        }

        ReferenceItem CreateItem(RenameContext.ReferenceEntry entry)
        {
            return new ReferenceItem(m_Engine, entry, m_File.Key);
        }
    }

    /// <summary>
    /// Top-level item for one reference source; the source's Kind picks its icon and is handed to
    /// each FileItem.
    /// </summary>
    class ProjectItem2 : IPreviewItem, IPreviewGroup
    {
        RenamePreview m_Engine;
        RenameContext.ReferenceSource m_Source;

        public ProjectItem2(RenamePreview engine, RenameContext.ReferenceSource source)
        {
            m_Engine = engine;
            m_Source = source;
        }

        public string DisplayText => m_Source.Name;

        public string ToolTipText => null;

        public int ImageIndex => m_Engine.m_Service.ServiceWrapper.ImageList.GetIndexOfKnownImage(new EnumSelection(m_Source.Kind));

        public __PREVIEWCHANGESITEMCHECKSTATE CheckState => __PREVIEWCHANGESITEMCHECKSTATE.PCCS_None;

        public KeyValuePair<int, int> HighlightSpan => new KeyValuePair<int, int>();

        public void NavigateTo(IVsTextView shownView)
        {
            // Selecting a source shows the backend's own file rather than a file from the source.
            m_Engine.RenderPreview(shownView, m_Engine.m_Backend.FilePath, false);
        }

        public _VSTREESTATECHANGEREFRESH ToggleCheck()
        {
            return _VSTREESTATECHANGEREFRESH.TSCR_NONE;
        }

        IPreviewItem[] m_Children;

        /// <summary>
        /// Built once from a copy of the source's files, so LocateExpandedList's identity
        /// comparison keeps matching later expansions.
        /// </summary>
        public IPreviewItem[] Children => m_Children ?? (m_Children = ArrayComparer.SelectToArray<KeyValuePair<string, List<RenameContext.ReferenceEntry>>, FileItem>(
            ArrayComparer.ToArrayCopy<KeyValuePair<string, List<RenameContext.ReferenceEntry>>>(m_Source.Files), CreateFileItem));

        FileItem CreateFileItem(KeyValuePair<string, List<RenameContext.ReferenceEntry>> file)
        {
            return new FileItem(m_Engine, file, m_Source.Kind);
        }
    }

    /// <summary>
    /// Lets reference entries hold a Visual Studio marker; disposing it invalidates the marker.
    /// </summary>
    class MarkerHandle : RenameContext.ReferenceMarker, IDisposable
    {
        public readonly IVsTextLineMarker Marker;

        public MarkerHandle(IVsTextLineMarker marker)
        {
            Marker = marker;
        }

        public void Dispose()
        {
            Marker?.Invalidate();
        }
    }

    /// <summary>
    /// Everything the tree lists need from a node: text, icon, check state, highlight span,
    /// navigation and toggling.
    /// </summary>
    interface IPreviewItem
    {
        string DisplayText { get; }
        string ToolTipText { get; }
        int ImageIndex { get; }
        __PREVIEWCHANGESITEMCHECKSTATE CheckState { get; }
        KeyValuePair<int, int> HighlightSpan { get; }
        void NavigateTo(IVsTextView shownView);
        _VSTREESTATECHANGEREFRESH ToggleCheck();
    }

    /// <summary>
    /// Implemented by nodes that expand; the lists compare Children by reference, so
    /// implementations return the same array each time.
    /// </summary>
    interface IPreviewGroup
    {
        IPreviewItem[] Children { get; }
    }
}
