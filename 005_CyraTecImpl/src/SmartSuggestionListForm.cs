/*
 * Shows a borderless code-completion popup for a Visual Studio text view and routes keys between
 * the popup and the editor. ShowCompletion creates a CompletionSession, which joins the view's
 * command chain, remembers where completion began and filters the provider's items by the text
 * typed since then. The form then builds category toggle buttons, places itself near the caret and
 * shows the list. Typed characters and navigation keys go to the session, which forwards them to
 * the editor or commits the selection. Hiding the form saves the toolbar choices and disposes the
 * session, while a worker thread fetches tooltip details once the selection rests.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using GalleRio.CppEngine;

/// <summary>
/// The popup form. mUpdater holds the active session and is cleared when the form hides, so most
/// handlers copy it to a local first and return early when it is null.
/// </summary>
class SmartSuggestionListForm : DpiHelper
{
    /// <summary>
    /// Owns the animated window that DoTheTooltip plays at the caret. Dispose can run more than
    /// once because it nulls the window after disposing it.
    /// </summary>
    class ToolTipHolder : IDisposable
    {
        AnimatedWindow mAnimWindow;
        public ToolTipHolder()
        {
            mAnimWindow = new AnimatedWindow(1);
        }

        public void ShowAt(int x, int y, int height)
        {
            Point pos = new Point(x, y);
            mAnimWindow.Height = height;

            mAnimWindow.Animate(pos.X, pos.Y, height);
        }

        public void Hide()
        {
            mAnimWindow.Hide();
        }

        public void Dispose()
        {
            if (mAnimWindow != null)
            {
                mAnimWindow.Dispose();
                mAnimWindow = null;
            }
        }
    }

    /// <summary>
    /// One completion session for one text view. It inserts itself as a command filter, and its
    /// Exec and QueryStatus pass everything on. The editing commands it issues itself go straight
    /// to the next target, so they do not pass through this filter. It also maps list rows to
    /// provider items and caches the current search result.
    /// </summary>
    class CompletionSession : global::CompletionSession, IDisposable, Microsoft.VisualStudio.OLE.Interop.IOleCommandTarget
    {
        public IVsTextView TextView { get { return mView; } }
        IVsTextView mView;
        CompletionListBase mProvider;
        /// <summary>
        /// Caret line and column where completion started. The filter text is the editor text from
        /// here to the current caret. After a backspace or undo, a caret found before this point
        /// makes the popup hide.
        /// </summary>
        int mStartLine, mStartColumn;
        /// <summary>
        /// Next command target returned by AddCommandFilter. Every command the session synthesizes
        /// is sent here.
        /// </summary>
        IOleCommandTarget mTargetCmdTarget;
        Microsoft.VisualStudio.TextManager.Interop.IVsCompletionSet mCompletionSet;
        Point mTopLeft;
        ImageList mImages;
        int mBottomMargin;

        /// <summary>
        /// Category bitmask, seeded from the provider's FilterMask. Category buttons set and clear
        /// bits in it, and SavePreferences writes it back to the provider.
        /// </summary>
        public int initialSelection;
        /// <summary>
        /// Set once HandleCommitChar commits, so that Dispose reports OnCommitComplete.
        /// </summary>
        bool mCommittedAnything;
        /// <summary>
        /// Latest search result. Null Matches means no filtering, so list rows equal provider
        /// indexes.
        /// </summary>
        CompletionListBase.SearchResult mCachedEntries;
        /// <summary>
        /// Previous search result, kept only to detect whether a new search changed the visible
        /// list.
        /// </summary>
        CompletionListBase.SearchResult mOriginalEntries;
        bool mDisposed;

        public ImageList Images { get { return mImages; } }
        public ContextLogger.ILogContext Presenter { get { return mProvider.Log; } }

        public struct ItemInfo
        {
            public string DisplayText;
            public string Description;
            public string Details;
            public EventHandler ClickHandler;
            public bool IsCurrent;
        }

        /// <summary>
        /// Tooltip cache keyed by provider index. It is shared with the tooltip worker thread,
        /// hence the locks in GetToolTipItem.
        /// </summary>
        Dictionary<int, ItemInfo> mInsertionText = new Dictionary<int, ItemInfo>();

        public CompletionSession(IVsTextView view, Microsoft.VisualStudio.TextManager.Interop.IVsCompletionSet set, Point loc, int loc_bottom_margin, CompletionListBase provider, ImageList il, CompletionListBase.SearchResult cache, int caretP1, int caretP2)
        {
            mStartLine = caretP1; mStartColumn = caretP2;
            mView = view;
            mCompletionSet = set;
            mProvider = provider;
            mImages = il;
            mTopLeft = loc;
            mCachedEntries = cache;
            mBottomMargin = loc_bottom_margin;
            initialSelection = mProvider.FilterMask;
            // From here until Dispose removes the filter, the view routes its commands through
            // this object.
            mView.AddCommandFilter(this, out mTargetCmdTarget);
        }

        /// <summary>
        /// RemoveCommandFilter runs on every call, but Dismiss and OnCommitComplete run only on the
        /// first, guarded by mDisposed. OnCommitComplete is called only when something was
        /// committed and the set supports IVsCompletionSetEx.
        /// </summary>
        public void Dispose()
        {
            mView.RemoveCommandFilter(this);

            if (!mDisposed)
            {
                mDisposed = true;

                if (mCommittedAnything)
                {
                    if (mCompletionSet is Microsoft.VisualStudio.TextManager.Interop.IVsCompletionSetEx)
                        (mCompletionSet as Microsoft.VisualStudio.TextManager.Interop.IVsCompletionSetEx).OnCommitComplete();
                }

                mCompletionSet.Dismiss();
            }
        }

        /// <summary>
        /// Maps a row of the filtered list to the provider's item index. With no Matches the index
        /// passes through unchanged, and -1 (no selection) always passes through. Any other
        /// out-of-range row throws.
        /// </summary>
        public int MapToSourceIndex(int realIndex)
        {
            if (mCachedEntries.Matches == null || realIndex == -1)
                return realIndex;

            if (realIndex < 0 || realIndex >= mCachedEntries.Matches.Count)
                throw new ArgumentException("Unexpected index " + realIndex.ToString() + " for a sorted index collection of " + mCachedEntries.Matches.Count + " elements.");
            return mCachedEntries.Matches[realIndex].Index;
        }

        /// <summary>
        /// Returns the widest and tallest measured item text, each truncated to int plus one pixel
        /// and never below 1. Up to 250 items are all measured exactly. Larger lists are bucketed
        /// by GetDescriptionLength, and only the longest entries are measured.
        /// </summary>
        public Size ComputeMaxSize(Font fontImportant, Font fontOther)
        {
            int count = mCachedEntries.Matches != null ? mCachedEntries.Matches.Count : mProvider.Count;
            int mw = 1, mh = 1;

            using (Presenter.TimeOperation("Computing maximum text length for {0} items", count))
            {
                const int MaxItemsToMeasureDirectly = 250, TotalAccuracy = 5;
                if (count > MaxItemsToMeasureDirectly)
                {
                    // An item whose IsPreferredItem is false goes into importantHist and is
                    // measured with fontImportant. The rest go into optionalHist and use
                    // fontOther.
                    WidthBuckets importantHist = new WidthBuckets();
                    WidthBuckets optionalHist = new WidthBuckets();
                    for (int i = 0; i < count; i++)
                    {
                        int index = MapToSourceIndex(i);
                        bool important = !mProvider.IsPreferredItem(index);
                        int weight = mProvider.GetDescriptionLength(index);

                        if (important)
                            importantHist.Add(index, weight);
                        else
                            optionalHist.Add(index, weight);
                    }

                    Presenter.InfoFormat("Computing completion view width based on ~{0} longest items", MaxItemsToMeasureDirectly);

                    int longest = -1, itemsChecked = 0;
                    using (System.Drawing.Graphics g = System.Drawing.Graphics.FromHwnd(mView.GetWindowHandle()))
                    {
                        int maxWeight = 0;

                        // The longest optional entries are measured first. maxWeight records the
                        // greatest description length seen among them.
                        foreach (var i in optionalHist.GetTop(MaxItemsToMeasureDirectly))
                        {
                            int index = i.Index; maxWeight = Math.Max(maxWeight, i.Length);
                            string itemText = mProvider.GetDescription(index);
                            SizeF textSize = g.MeasureString(itemText, fontOther, new PointF(0, 0), StringFormat.GenericTypographic);
                            int w = (int)textSize.Width + 1;
                            if (w > mw) { mw = w; longest = index; }
                            mh = Math.Max((int)textSize.Height + 1, mh);
                            itemsChecked++;
                        }

                        foreach (var i in importantHist.GetTop(MaxItemsToMeasureDirectly))
                        {
                            // Important entries shorter than a fifth of maxWeight are skipped
                            // unmeasured. For example, with maxWeight 80, lengths below 16 are
                            // ignored. Because GetTop yields longest first, every later entry is
                            // skipped too.
                            if (i.Length < maxWeight / TotalAccuracy) continue;

                            int index = i.Index;
                            string itemText = mProvider.GetDescription(index);
                            SizeF textSize = g.MeasureString(itemText, fontImportant, new PointF(0, 0), StringFormat.GenericTypographic);
                            int w = (int)textSize.Width + 1;
                            if (w > mw) { mw = w; longest = index; }
                            mh = Math.Max((int)textSize.Height + 1, mh);
                            itemsChecked++;
                        }
                    }

                    if (longest != -1 && !Presenter.IsEnabled)
                        Presenter.InfoFormat("The most wide completion string: {0} ({1}x{2} pixels) based on checking {3} items", mProvider.GetDescription(longest), mw, mh, itemsChecked);
                }
                else using (System.Drawing.Graphics g = Graphics.FromHwnd(mView.GetWindowHandle()))
                        for (int i = 0; i < count; i++)
                        {
                            // Small list: every row is measured with the font that IsPreferredItem
                            // selects for it.
                            int index = MapToSourceIndex(i);
                            string itemText = mProvider.GetDescription(index);
                            bool important = !mProvider.IsPreferredItem(index);

                            SizeF textSize = g.MeasureString(itemText, important ? fontImportant : fontOther, new PointF(0, 0), StringFormat.GenericTypographic);
                            mw = Math.Max((int)textSize.Width + 1, mw);
                            mh = Math.Max((int)textSize.Height + 1, mh);
                        }

                return new Size(mw, mh);
            }
        }

        /// <summary>
        /// Pass-through, so the editor handles its commands normally while the popup is open.
        /// </summary>
        public int Exec(ref Guid CmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            return mTargetCmdTarget.Exec(ref CmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
        }

        public int QueryStatus(ref Guid CmdGroup, uint nCmdID, OLECMD[] prgCommands, IntPtr CmdText)
        {
            return mTargetCmdTarget.QueryStatus(ref CmdGroup, nCmdID, prgCommands, CmdText);
        }

        /// <summary>
        /// Places the popup below the caret, or above it when placing it below would reach the
        /// bottom of the working area. It then shifts or narrows it to fit horizontally, with at most two
        /// adjustments.
        /// </summary>
        public Rectangle GetWindowBounds(Rectangle p, InternalListControl c, int requiredWidth, int heightInUncheckedCategoryControls)
        {
            // Content size is the measured text turned into a list size for all rows. It is
            // widened to requiredWidth (the category strip) and grown by the borders and the
            // toolbar height.
            Size textSize = ComputeMaxSize(c.HighlightFont, c.Font);
            Size asip = c.ComputePreferredSize(textSize, mCachedEntries.Matches == null ? mProvider.Count : mCachedEntries.Matches.Count, 10, mImages);
            Size size = new Size(Math.Max(asip.Width, requiredWidth) + SystemInformation.BorderSize.Width * 2, asip.Height + SystemInformation.BorderSize.Height * 2);
            size.Height += heightInUncheckedCategoryControls;

            try
            {
                Screen scr = Screen.FromPoint(mTopLeft);
                if (scr != null)
                {
                    // Example: caret Y 900, margin 20, height 300 and working bottom 1040 give
                    // 1220 ≥ 1040. The popup then goes above, at Y 600. Otherwise it starts at the
                    // margin below the caret.
                    if (mTopLeft.Y + mBottomMargin + size.Height >= scr.WorkingArea.Bottom)
                        p.Y = mTopLeft.Y - size.Height;
                    else
                        p.Y = mTopLeft.Y + mBottomMargin;

                    // The left edge is shifted left by the icon width and border so the item text
                    // lines up with the caret column. It is clamped to the working area's left.
                    int delta = mTopLeft.X - mImages.ImageSize.Width - SystemInformation.BorderSize.Width;
                    if (delta < scr.WorkingArea.Left) delta = scr.WorkingArea.Left;

                    int tries = 0;
                    // Example: working area 0–1920, delta 1700, width 400. Since 2100 > 1920 and
                    // delta lies in the right half, delta becomes 1520 and the loop ends. In the
                    // left half the width is narrowed to reach the right edge instead.
                    while (delta + size.Width > scr.WorkingArea.Right && tries++ < 2)
                    {
                        if (delta >= (scr.WorkingArea.Left + scr.WorkingArea.Right) / 2)
                            delta = Math.Max(scr.WorkingArea.Left, scr.WorkingArea.Right - size.Width);
                        else
                            size.Width = scr.WorkingArea.Right - delta;
                    }

                    p.X = delta;
                }
            }
            catch {
                // In case of exceptions just keep old behavior.
            }
            // The size is applied even when the screen lookup threw. In that case p keeps the
            // position it was passed.
            p.Width = size.Width;
            p.Height = size.Height;
            return p;
        }

        /// <summary>
        /// Sends one character to the editor as the matching standard command. noCommit is only
        /// ever set to true here, which ProcessDialogChar treats as a request to hide.
        /// </summary>
        public void SendSynthesizedChar(char ch, ref bool noCommit)
        {
            Guid g = VsMenus.guidStandardCommandSet2K;

            switch (ch)
            {
                case '\b':
                case '\u007F':
                    mTargetCmdTarget.Exec(ref g, (uint)VSConstants.VSStd2KCmdID.BACKSPACE, 0, IntPtr.Zero, IntPtr.Zero);
                    int p1, p2;
                    // If the backspace left the caret off the start line or left of the start
                    // column, the prefix was erased past its beginning, so the popup should close.
                    if (ErrorHandler.Failed(mView.GetCaretPos(out p1, out p2)) || p1 != mStartLine || p2 < mStartColumn)
                        noCommit = true;
                    return;
                case '\r':
                case '\n':
                    mTargetCmdTarget.Exec(ref g, (uint)VSConstants.VSStd2KCmdID.RETURN, 0, IntPtr.Zero, IntPtr.Zero);
                    break;
            }

            // '\r' and '\n' also end here after their RETURN command, so no TYPECHAR follows for
            // them or for any other control character.
            if (ch < ' ')
            {
                mProvider.Log.Warn("Ignoring invalid synthesized char :0x{0:x}", (int)ch);
                return;
            }

            // A printable character is sent as TYPECHAR with the character packed into a native
            // VARIANT owned by NativeVariantHolder for the call.
            using (var scv = new NativeVariantHolder())
            {
                mProvider.Log.InfoFormat("Synthesized char event: {0} (0x{1:x})", ch, (int)ch);
                Marshal.GetNativeVariantForObject(ch, scv.variant);
                mTargetCmdTarget.Exec(ref g, (uint)VSConstants.VSStd2KCmdID.TYPECHAR, 0, scv.variant, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Translates a key into an editor command. recognized becomes the form's return value,
        /// suppressKey makes the form hide, and checkTextChanged makes it replay the caret
        /// animation.
        /// </summary>
        public void HandleNavigationKey(System.Windows.Forms.Keys key, out bool recognized, out bool suppressKey, out bool checkTextChanged)
        {
            suppressKey = false;
            recognized = false;
            checkTextChanged = false;

            bool isShift = key.HasFlag(Keys.Shift);
            bool isControl = key.HasFlag(Keys.Control);
            // Modifiers are read first and then stripped so that the switch matches the bare key.
            key &= ~(Keys.Control | Keys.Shift | Keys.Alt);

            VSConstants.VSStd2KCmdID cmd;
            Guid guidStandard97 = VSConstants.GUID_VSStandardCommandSet97;
            int p1, p2;

            switch (key)
            {
                // Escape hides the popup but stays unrecognized, so ProcessDialogKey reports it as
                // not handled.
                case Keys.Escape:
                    suppressKey = true;
                    recognized = false;
                    return;

                case Keys.Left:
                    if (!isShift && !isControl) cmd = VSConstants.VSStd2KCmdID.LEFT;
                    else if (!isShift && isControl) cmd = VSConstants.VSStd2KCmdID.WORDPREV;
                    else if (isShift && !isControl) cmd = VSConstants.VSStd2KCmdID.LEFT_EXT;
                    else cmd = VSConstants.VSStd2KCmdID.WORDPREV_EXT;
                    break;
                case Keys.Right:
                    if (!isShift && !isControl) cmd = VSConstants.VSStd2KCmdID.RIGHT;
                    else if (!isShift && isControl) cmd = VSConstants.VSStd2KCmdID.WORDNEXT;
                    else if (isShift && !isControl) cmd = VSConstants.VSStd2KCmdID.RIGHT_EXT;
                    else cmd = VSConstants.VSStd2KCmdID.WORDNEXT_EXT;
                    break;
                // Plain Home and End return untouched, neither recognized nor hiding. With Shift
                // or Control they become selection or document moves in the editor.
                case Keys.Home:
                    if (!isControl && isShift) cmd = VSConstants.VSStd2KCmdID.BOL_EXT;
                    else if (isControl && isShift) cmd = VSConstants.VSStd2KCmdID.HOME_EXT;
                    else if (isControl && !isShift) cmd = VSConstants.VSStd2KCmdID.HOME;
                    else return; // home
                    break;
                case Keys.End:
                    if (!isControl && isShift) cmd = VSConstants.VSStd2KCmdID.EOL_EXT;
                    else if (isControl && isShift) cmd = VSConstants.VSStd2KCmdID.END_EXT;
                    else if (isControl && !isShift) cmd = VSConstants.VSStd2KCmdID.END;
                    else return;
                    break;
                case Keys.Delete:
                    cmd = VSConstants.VSStd2KCmdID.DELETE;
                    break;
                case Keys.Insert:
                    cmd = VSConstants.VSStd2KCmdID.TOGGLE_OVERTYPE_MODE;
                    break;

                // Ctrl+Z runs Undo and Ctrl+Shift+Z runs Redo. The popup hides if the caret moved
                // before the start position; otherwise it stays and the caret animation is
                // refreshed. Other Z presses are left alone.
                case Keys.Z:
                    if (isControl)
                    {
                        recognized = true;
                        mTargetCmdTarget.Exec(ref guidStandard97, isShift ? (uint)VSConstants.VSStd97CmdID.Redo : (uint)VSConstants.VSStd97CmdID.Undo, 0, IntPtr.Zero, IntPtr.Zero);
                        if (ErrorHandler.Failed(mView.GetCaretPos(out p1, out p2)) || p1 != mStartLine || p2 < mStartColumn)
                        {
                            suppressKey = true;
                            return;
                        }
                        checkTextChanged = true;
                    }
                    return;

                default:
                    return;
            }

            // Every key that reaches this point moves the editor caret, and the popup hides.
            suppressKey = true;
            recognized = true;
            var st = VsMenus.guidStandardCommandSet2K;
            mTargetCmdTarget.Exec(ref st, (uint)cmd, 0, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Returns the text typed since completion began, read from the view between the start
        /// position and the caret. An unchanged caret yields "" without a read.
        /// </summary>
        public string GetFilterText()
        {
            int p1, p2;
            Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(mView.GetCaretPos(out p1, out p2));
            if (p1 == mStartLine && p2 == mStartColumn)
                return ""; // caret at the start position -> nothing typed yet
            string txt;
            Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(mView.GetTextStream(mStartLine, mStartColumn, p1, p2, out txt));
            mProvider.Log.Info2(string.Format("Updated filter for ({0},{1})-({2},{3}): '{4}' ({5} characters)", mStartLine, mStartColumn, p1, p2, txt, txt?.Length));
            return txt;
        }

        /// <summary>
        /// Re-runs the search for the current request and reports the list changes back to the
        /// form.
        /// </summary>
        public void UpdateFilter(CompletionListBase.SearchResult.SearchRequest ef, bool categoriesShown, out bool usingNewText, out int totalItems, out int firstFilteredIndex, out bool mostFrequentlyUsed)
        {
            GetFilterText();
            // Until the category buttons exist, the session's own initialSelection supplies the
            // mask. A mask of 0 becomes -1, with all bits set, so no category is excluded.
            if (!categoriesShown)
                ef.FilterMask = initialSelection;
            if (ef.FilterMask == 0)
                ef.FilterMask = -1;
            // The provider is searched again only when there is no cached result or the request
            // differs from the cached one.
            if (mCachedEntries.Matches == null || !mCachedEntries.Request.Equals(ef))
                mCachedEntries = mProvider.Search(ef);

            usingNewText = false;

            // Example: a previous result of 12 matches and a new one of 9 means the list changed.
            // Equal counts are compared element by element.
            if (mCachedEntries.Matches == null || mOriginalEntries.Matches == null ||
                mCachedEntries.Matches.Count != mOriginalEntries.Matches.Count)
                usingNewText = true; // We re-filtered
            else
            {
                for (int i = 0; i < mCachedEntries.Matches.Count; i++)
                {
                    if (!mOriginalEntries.Matches[i].Equals(mCachedEntries.Matches[i]))
                    {
                        usingNewText = true;
                        break;
                    }
                }
            }

            // FlagBits comes back as the bitmask of categories present. The form creates one
            // toggle button per set bit.
            totalItems = mCachedEntries.FlagBits;
            mOriginalEntries = mCachedEntries;
            // No matches or an out-of-range MainIndex leaves nothing preselected (-1).
            if (mCachedEntries.Matches == null || mCachedEntries.MainIndex < 0 || mCachedEntries.MainIndex >= mCachedEntries.Matches.Count)
            {
                firstFilteredIndex = -1;
                mostFrequentlyUsed = false;
                return;
            }

            firstFilteredIndex = mCachedEntries.MainIndex;
            // mostFrequentlyUsed is reported only when the result carries no text filter.
            mostFrequentlyUsed = !mCachedEntries.HasFilter;
        }

        public int FilterFlags { get { return mProvider.ItemFlagCount; } }

        public void FillItem(int itemIndex, ref int displayIndex, ref string textToDisplay, ref bool important, ref System.Drawing.Image image)
        {
            int index = MapToSourceIndex(itemIndex);
            textToDisplay = mProvider.GetDescription(index);
            displayIndex = mProvider.GetImageIndex(index);
            important = !mProvider.IsPreferredItem(index);
            image = mProvider.GetItemImage(index);
        }

        /// <summary>
        /// Caches one entry per provider index and reuses it only when it was built for the same
        /// isCurrent value; otherwise it rebuilds and replaces it. The provider call runs outside
        /// the lock, so two threads may build the same entry, and the later write wins.
        /// </summary>
        public ItemInfo GetToolTipItem(int index, bool isCurrent)
        {
            lock (mInsertionText)
            {
                ItemInfo st;
                if (mInsertionText.TryGetValue(index, out st))
                {
                    if (st.IsCurrent == isCurrent)
                        return st;
                }
            }

            ItemInfo ret = new ItemInfo();
            ret.IsCurrent = isCurrent;
            ret.DisplayText = mProvider.GetItemDetails(index, isCurrent, out ret.Description, out ret.Details, out ret.ClickHandler);
            lock (mInsertionText)
                mInsertionText[index] = ret;
            return ret;
        }

        /// <summary>
        /// Commits or forwards a typed character. noCommit set to true tells ProcessDialogChar to
        /// hide, and didCommit tells it to send a newline afterwards.
        /// </summary>
        internal void HandleCommitChar(char ch, int itemDisplayIndex, bool externalMatch, out bool noCommit, out bool didCommit)
        {
            CharState nci = default(CharState);

            try
            {
                if (ch != 8) //back space
                {
                    string filterText = GetFilterText();
                    var cs = mCompletionSet;

                    string itemToInsert;
                    // The flag passed to OnCommit is 0 when nothing is selected or the match came
                    // from outside the list, and 1 otherwise.
                    int ret = cs.OnCommit(filterText, MapToSourceIndex(itemDisplayIndex), itemDisplayIndex == -1 || externalMatch ? 0 : 1, (ushort)ch, out itemToInsert);

                    bool singleCh = CharState.IsWhitespaceOrNewline(ch);
                    // Whitespace or a newline counts as a commit even when OnCommit declines. Any
                    // text returned is written at the caret.
                    if (ret == VSConstants.S_OK || singleCh)
                    {
                        mCommittedAnything = true;
                        if (!string.IsNullOrEmpty(itemToInsert))
                            mProvider.ReplaceTextAtCaret(mView, itemToInsert, false, false);
                        nci = CharState.Create(ch, !externalMatch);
                    }
                }
                noCommit = false;

                // A character whose CharState reports breaksLine is not forwarded here. A
                // backspace skips the commit above and only goes through this call.
                if (!nci.breaksLine)
                    SendSynthesizedChar(ch, ref noCommit);

                // Once anything has been committed the popup hides, whatever SendSynthesizedChar
                // reported.
                if (mCommittedAnything)
                    noCommit = true;
            }
            catch (Exception ex)
            {
                // On failure the popup stays open and ProcessDialogChar refreshes the list.
                mProvider.Log.ReportException(ex, "while trying to handle character event in the completion form");
                noCommit = false;
            }
            didCommit = nci.isNewline;
        }

        /// <summary>
        /// Writes the toolbar choices and the category mask back to the settings, saves them and
        /// then disposes the session. OnVisibleChanged calls it when the form hides.
        /// </summary>
        internal void SavePreferences(bool nonInheritedFirst, bool compatibleFirst, bool filterByName, bool showInaccessible)
        {
            ClangIntelliSenseService setting = mProvider.Services;
            mProvider.FilterMask = this.initialSelection;
            setting.Settings.CodeCompletion.Preferences.PrioritizeNonInherited = nonInheritedFirst;
            setting.Settings.CodeCompletion.Preferences.PrioritizeTypeMatch = compatibleFirst;
            setting.Settings.CodeCompletion.Preferences.FilterByName = filterByName;
            setting.Settings.CodeCompletion.Preferences.HideInaccessibleEntries = !showInaccessible;
            setting.Settings.Save();
            Dispose();
        }

        internal void LogLatency()
        {
            // Logs the milliseconds elapsed since the provider's MenuKeyStrokeTime. Only
            // CharacterMetrics providers carry that timestamp.
            if (!mProvider.Log.IsEnabled && mProvider is CharacterMetrics)
                mProvider.Log.InfoFormat("Total code completion latency: {0} msec", (int)(DateTime.Now - (mProvider as CharacterMetrics).MenuKeyStrokeTime).TotalMilliseconds);
        }

        public int AnchorHeight { get { return mBottomMargin; } }

        /// <summary>
        /// Array of singly linked lists indexed by length, capped at 1000. It is used to pick the
        /// longest items without sorting them all.
        /// </summary>
        class WidthBuckets
        {
            const int MaxLength = 1000;
            BucketNode[] mBuckets = new BucketNode[MaxLength + 1];

            public void Add(int index, int length)
            {
                int bucket = Math.Min(length, MaxLength);
                // The node is prepended to its bucket, so equal lengths come out in reverse
                // insertion order. Lengths of 1000 and above share the last bucket.
                mBuckets[bucket] = new BucketNode { Length = length, Index = index, Next = mBuckets[bucket] };
            }

            /// <summary>
            /// Walks buckets from 1000 down to 1 and stops after minimumCount nodes have been
            /// yielded. It never stops inside the capped bucket, which is always drained, and it
            /// never returns items of length 0.
            /// </summary>
            public IEnumerable<BucketNode> GetTop(int minimumCount)
            {
                int count = 0;
                for (int length = MaxLength; length > 0; length--)
                {
                    for (BucketNode node = mBuckets[length]; node != null; node = node.Next)
                    {
                        yield return node;
                        if (++count >= minimumCount && length != MaxLength)
                            yield break;
                    }
                }
            }

            public class BucketNode
            {
                public int Length;
                public int Index;
                public BucketNode Next;
            }
        }
    };

    /// <summary>
    /// First F-key slot for category buttons. It is 4 after the four fixed option buttons are
    /// registered.
    /// </summary>
    readonly int mfirstFixedMethod;
    /// <summary>
    /// Category bitmask that the current buttons were built for. A different mask triggers a
    /// rebuild.
    /// </summary>
    int mLastImageListSizeId;
    SuggestionToolTip mToolTip;
    CompletionSession mUpdater;
    /// <summary>
    /// Width applied by UpdatePositionAndSize. OnShown applies it again after the form becomes
    /// visible.
    /// </summary>
    int mWidth;
    bool mCategoryButtonsCreated;
    readonly ClangIntelliSenseService mNp;
    /// <summary>
    /// Time of the last selection change. The tooltip worker waits until the configured delay has
    /// passed since then.
    /// </summary>
    DateTime dataUpdateTimestamp;

    /// <summary>
    /// Twelve slots for F1 to F12. Slot i toggles the button registered at index i.
    /// </summary>
    ToolStripButton[] mUserCommands = new ToolStripButton[12];
    ToolTipHolder mToolTipTimer = new ToolTipHolder();
    /// <summary>
    /// Category buttons currently in the strip, disposed and replaced on each rebuild.
    /// </summary>
    List<ToolStripButton> mLastControls = new List<ToolStripButton>();

    /// <summary>
    /// Registering the four option buttons in order gives them F1 to F4.
    /// </summary>
    public SmartSuggestionListForm(ClangIntelliSenseService np)
    {
        InitializeComponent();
        mNp = np;
        mToolTip = new SuggestionToolTip();
        int index = 0;
        RegisterUserCommand(index++, mToolStripButtonLocalDataFirst);
        RegisterUserCommand(index++, mCompatibleDataFirst);
        RegisterUserCommand(index++, mFilter);
        RegisterUserCommand(index++, mToolStripButtonShowInaccessibleMembers);
        mfirstFixedMethod = index;
    }

    /// <summary>
    /// Indexes beyond F12 are silently not registered. The label gets its key appended, e.g. index
    /// 4 gives " (F5)". When the button is disposed, its slot is cleared only if it still holds
    /// that same button.
    /// </summary>
    void RegisterUserCommand(int index, ToolStripButton item)
    {
        if (index < 0 || index >= mUserCommands.Length)
            return;
        mUserCommands[index] = item;
        item.Text = item.Text + " (F" + (index + 1) + ")";

        item.Disposed += delegate
        {
            if (mUserCommands[index] == item)
                mUserCommands[index] = null;
        };
    }

    /// <summary>
    /// Only the settings that are set are applied. A null font or Color.Empty keeps the current
    /// value.
    /// </summary>
    public void ApplyVisualSettings(CodeCompletionVisualSettings s)
    {
        if(s.Font != null)
        {
            this.Font = s.Font;
            mToolTip.Font = s.Font;
        }

        if (s.SelectedTextBackground != Color.Empty)
            mListWindow.SelectionColor = s.SelectedTextBackground;
        if(s.SelectedTextColor != Color.Empty)
            mListWindow.SelectionTextColor = s.SelectedTextColor;
        if (s.ListColor != Color.Empty)
            this.BackColor = toolStrip2.BackColor = s.ListColor;
        if (s.ListTextColor != Color.Empty)
            this.ForeColor = s.ListTextColor;
        if (s.ToolTipColor != Color.Empty)
            mToolTip.BackColor = s.ToolTipColor;
        if (s.ToolTipText != Color.Empty)
            mToolTip.ForeColor = s.ToolTipText;
        if (s.ToolTipFrame != Color.Empty)
            mToolTip.BorderColor = s.ToolTipFrame;
        if (s.HyperlinkColor != Color.Empty)
            mToolTip.LinkColor = s.HyperlinkColor;
    }

    /// <summary>
    /// Relabels F1 for the provider kind, starts a new session and shows the form. The returned
    /// session is also stored in mUpdater for the form's handlers.
    /// </summary>
    public global::CompletionSession ShowCompletion(IVsTextView m_ptrTextView, Microsoft.VisualStudio.TextManager.Interop.IVsCompletionSet pCoSet, Point loc, int prefix, CompletionListBase provider, ImageList il, CompletionListBase.SearchResult cache, int caretP1, int caretP2)
    {
        if (provider is CharacterMetrics && (provider as CharacterMetrics).LocalDataFirst)
            mToolStripButtonLocalDataFirst.Text = "Show local variables first (F1)";
        else
            mToolStripButtonLocalDataFirst.Text = "Show non-inherited members first (F1)";

        CompletionSession ret = mUpdater = new CompletionSession(m_ptrTextView, pCoSet, loc, prefix, provider, il, cache, caretP1, caretP2);
        // Without a handle yet, the categories are filled by OnHandleCreated when Show creates it.
        if (IsHandleCreated)
            UpdateSuggestionCategories();
        Show();
        return ret;
    }

    /// <summary>
    /// The four option properties expose the toolbar check states. OnVisibleChanged hands them to
    /// SavePreferences.
    /// </summary>
    public bool NonInheritedFirst
    {
        get
        {
            return this.mToolStripButtonLocalDataFirst.Checked;
        }
        set
        {
            mToolStripButtonLocalDataFirst.Checked = value;
        }
    }

    public bool CompatibleFirst
    {
        get
        {
            return mCompatibleDataFirst.Checked;
        }
        set
        {
            mCompatibleDataFirst.Checked = value;
        }
    }

    public bool FilterEnabled
    {
        get
        {
            return mFilter.Checked;
        }
        set
        {
            mFilter.Checked = value;
        }
    }

    public bool ShowInaccessible
    {
        get
        {
            return mToolStripButtonShowInaccessibleMembers.Checked;
        }
        set
        {
            mToolStripButtonShowInaccessibleMembers.Checked = value;
        }
    }

    /// <summary>
    /// Width taken by the strip's buttons, assuming they all share mFilter's width. It serves as
    /// the minimum popup width and as the visible part of the strip.
    /// </summary>
    int categoryBarOffset { get {return toolStrip2.Items.Count * mFilter.Width;} }

    /// <summary>
    /// Moves and resizes the form to the bounds computed by the session. A handle is created first
    /// so the form's size can be read and set.
    /// </summary>
    void UpdatePositionAndSize()
    {
        CompletionSession updater = mUpdater;
        if (updater == null)
            return;
        if (!IsHandleCreated)
            CreateHandle();

        Rectangle pp = updater.GetWindowBounds(this.DisplayRectangle, mListWindow, categoryBarOffset, toolStrip2.Height);
        if (Left != pp.X)
            Left = pp.X;
        if (Top != pp.Y)
            Top = pp.Y;
        if (Width != pp.Width || mWidth != pp.Width)
            Width = mWidth = pp.Width;
        if (Height != pp.Height)
            Height = pp.Height;

        mToolTip.ShiftForNewFormRectangleWithoutActuallyShowing(Left, Right, mToolTip.Top, false);
    }

    /// <summary>
    /// Refreshes the list for the current typed text and options. It rebuilds the category buttons
    /// when the set of categories changes and repositions the form when the list or strip changed.
    /// Returns the filter text used.
    /// </summary>
    string UpdateSuggestionCategories()
    {
        CompletionSession updater = mUpdater;
        if (updater == null)
            return "";
        string cachedSoFar = updater.GetFilterText();
        CompletionListBase.SearchResult.SearchRequest cat = new CompletionListBase.SearchResult.SearchRequest(cachedSoFar, mFilter.Checked, !mToolStripButtonShowInaccessibleMembers.Checked, mToolStripButtonLocalDataFirst.Checked, mCompatibleDataFirst.Checked, mFilterByTypes);

        bool badCat;
        int catCount, curCount; bool restartedFiltering;

        updater.UpdateFilter(cat, mCategoryButtonsCreated, out badCat, out catCount, out curCount, out restartedFiltering);

        // Old category buttons are disposed first; their Disposed handlers free the F-key slots
        // before the new buttons take them.
        if (catCount != mLastImageListSizeId || !mCategoryButtonsCreated)
        {
            for (; mLastControls.Count > 0; mLastControls.RemoveAt(mLastControls.Count - 1))
                mLastControls[mLastControls.Count - 1].Dispose();

            {
                int index = 0;
                // Example: a mask of binary 101 creates buttons tagged 0 and 2 on F5 and F6, each
                // checked if initialSelection has its bit.
                for (int i = 0, count = updater.FilterFlags; i < count; i++)
                    if ((catCount & (1 << i)) != 0)
                    {
                        int id;
                        string explain; char accel;
                        CharacterMetrics.GetCategoryData(i, out id, out explain, out accel);
                        ToolStripButton b = new ToolStripButton(id == -1 ? null : updater.Images.Images[id])
                        {
                            Text = "Show " + explain,
                            DisplayStyle = ToolStripItemDisplayStyle.Image,
                            CheckOnClick = true,
                            ImageAlign = System.Drawing.ContentAlignment.MiddleCenter,
                            Size = mFilter.Size,
                            Tag = i
                        };
                        if ((updater.initialSelection & (1 << i)) != 0)
                            b.Checked = true;
                        RegisterUserCommand((int)mfirstFixedMethod + index++, b);
                        b.CheckedChanged += CategoryButton_CheckedChanged;
                        toolStrip2.Items.Add(b);
                        mLastControls.Add(b);
                    }

            }
            mLastImageListSizeId = catCount;
            // The strip's width may have changed, so a reposition and a new window region are
            // forced.
            badCat = true;
            mCategoryButtonsCreated = true;
        }

        if (badCat)
        {
            UpdatePositionAndSize();
            OnResize(null);
        }

        // Selects the row chosen by the search.
        mListWindow.SelectSingleCommand(curCount, restartedFiltering);

        DoTheTooltip();
        return cachedSoFar;
    }

    /// <summary>
    /// Clips the form's region to exclude the empty toolbar area right of the buttons, so that only
    /// the buttons show below the list.
    /// </summary>
    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        if (IsHandleCreated)
        {
            int strip2w = categoryBarOffset;
            Region region = new Region(new Rectangle(0, 0, this.Width, this.Height));
            region.Exclude(new Rectangle(strip2w, toolStrip2.Top, Width - strip2w, toolStrip2.Height));
            Region = region;
        }
    }

    /// <summary>
    /// The stored width is re-applied after showing. The suggest-while-typing button is synced from
    /// settings, and the tooltip timer starts for the initial selection.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        Width = mWidth;
        mToolStripButtonSuggestNamesAsYouType.Checked = mNp.Settings.CodeCompletion.SuggestNamesWhileTyping;
        mListWindow.Focus();
        TimeoutSelectionDataInvalidated(null, null);
        DoTheTooltip();
    }

    /// <summary>
    /// Plays the animated window at the caret's screen point, with the session's anchor height.
    /// </summary>
    void DoTheTooltip()
    {
        CompletionSession updater = mUpdater;
        if (mToolTipTimer == null || updater == null)
            return;
        Point p = GetCaretScreenPoint(updater.TextView);
        mToolTipTimer.ShowAt(p.X, p.Y, updater.AnchorHeight);
    }

    /// <summary>
    /// The window property is set on the new handle before the first fill of categories.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        SetProp(Handle, sprop, new IntPtr(1));
        UpdateSuggestionCategories();
    }

    [DllImport("User32", CharSet = CharSet.Unicode)]
    static extern IntPtr SetProp(IntPtr hWnd, string lpString, IntPtr hData);
    const string sprop = "VisualStudio.ScrollbarThemeMode";

    [DllImport("user32.dll")]
    static extern bool ClientToScreen(IntPtr hWnd, ref Point lpPoint);

    /// <summary>
    /// Every character is consumed. The session decides between committing and forwarding; on a
    /// hide, a newline is sent after Hide when the commit asked for it, and otherwise the list is
    /// refreshed.
    /// </summary>
    protected override bool ProcessDialogChar(char charCode)
    {
        CompletionSession updater = mUpdater;
        if (updater == null)
            return true;

        bool hide, addCR;
        updater.HandleCommitChar(charCode, mListWindow.CategorizedSelection, mListWindow.IsExternalMatch, out hide, out addCR);

        if (hide)
        {
            Hide();
            if (addCR) updater.SendSynthesizedChar('\n', ref hide);
        }
        else
            UpdateSuggestionCategories();
        return true;
    }

    /// <summary>
    /// Converts the caret's line and column to a point in the text view's client area, then to
    /// screen coordinates.
    /// </summary>
    public static Point GetCaretScreenPoint(IVsTextView v)
    {
        int l, c;
        Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(v.GetCaretPos(out l, out c));
        Microsoft.VisualStudio.OLE.Interop.POINT[] p = new Microsoft.VisualStudio.OLE.Interop.POINT[1];
        Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(v.GetPointOfLineColumn(l, c, p));
        IntPtr textViewControlHandle = v.GetWindowHandle();
        Point ret = new Point(p[0].x, p[0].y);
        ClientToScreen(textViewControlHandle, ref ret);
        return ret;
    }

    /// <summary>
    /// F1–F12 toggle the registered buttons; their CheckedChanged handlers then refresh the list.
    /// These keys are consumed even when their slot is empty.
    /// </summary>
    protected override bool ProcessDialogKey(Keys keyData)
    {
        {
            int index;
            if (keyData >= Keys.F1 && keyData <= Keys.F12)
            {
                index = keyData - Keys.F1;
                if (index < mUserCommands.Length)
                {
                    ToolStripButton cb = mUserCommands[index];
                    if (cb != null)
                        cb.Checked = !cb.Checked;
                }
                return true;
            }
        }

        CompletionSession updater = mUpdater;
        if (updater == null)
            return true;

        bool handled, hideForm, requiredReposition;
        updater.HandleNavigationKey(keyData, out handled, out hideForm, out requiredReposition);

        // A key the session forwarded to the editor hides the popup. An undo or redo that kept the
        // caret in range only replays the animation.
        if (hideForm)
            Hide();
        else if (requiredReposition)
            DoTheTooltip();
        return handled;
    }

    /// <summary>
    /// Losing activation hides the form, which saves preferences and ends the session in
    /// OnVisibleChanged.
    /// </summary>
    protected override void OnDeactivate(EventArgs e)
    {
        base.OnDeactivate(e);
        Hide();
    }

    protected override void OnClosed(EventArgs e)
    {
        if (mToolTipTimer != null)
        {
            mToolTipTimer.Dispose();
            mToolTipTimer = null;
        }
        if (mToolTip != null)
        {
            mToolTip.Dispose();
            mToolTip = null;
        }

        base.OnClosed(e);
    }

    /// <summary>
    /// Category mask from the buttons: -1 when none is checked, otherwise all bits except those of
    /// unchecked buttons. Example: buttons tagged 0, 1 and 2, with 0 and 2 checked, give ~2, which
    /// clears only bit 1.
    /// </summary>
    int mFilterByTypes { get
        {
            int inv = 0;
            int cur = 0;
            foreach (ToolStripButton cb in mLastControls)
            {
                if (cb.Tag is int)
                {
                    int x = (1 << (int)cb.Tag);
                    if (cb.Checked)
                        inv |= x;
                    else
                        cur |= x;
                }
            }

            return inv == 0 ? -1 : ~cur;
        }
    }

    /// <summary>
    /// Mirrors a category button into the session's initialSelection and then refreshes the list. A
    /// missing Tag or sender is swallowed, but the refresh still runs.
    /// </summary>
    void CategoryButton_CheckedChanged(object sender, EventArgs e)
    {
        try
        {
            CompletionSession u = mUpdater;
            if (u == null)
                return;
            int p = 1 << (int)(sender as ToolStripButton).Tag;
            if ((sender as ToolStripButton).Checked)
                u.initialSelection |= p;
            else
                u.initialSelection &= ~p;
        }
        catch { }
        UpdateSuggestionCategories();
    }

    void FillInTextDisplayData(int itemIndex, ref int curIndex, ref string textToDisplay, ref bool important, ref System.Drawing.Image image)
    {
        CompletionSession updater = mUpdater;
        if (updater != null)
            updater.FillItem(itemIndex, ref curIndex, ref textToDisplay, ref important, ref image);
    }

    /// <summary>
    /// A double-click commits by feeding a carriage return through the normal character path.
    /// </summary>
    void CommitSelected(object sender, EventArgs e)
    {
        this.ProcessDialogChar('\r');
    }

    /// <summary>
    /// Worker loop for the delayed tooltip. It reads the selection on the UI thread and waits out
    /// the delay. It then fetches details here and posts them back for display. Exceptions are
    /// swallowed so the thread always reaches the restart check.
    /// </summary>
    void QuestionInactivity()
    {
        while (true)
        {
            try
            {
                ToolTipRefresher dd = new ToolTipRefresher();
                dd.owner = this;
                dd.session = mUpdater;
                if (dd.session != null)
                {
                    dd.itemIndex = -1;
                    // Invoke blocks until Run has read the selection and hidden the old tooltip on
                    // the UI thread.
                    this.Invoke(new ThreadStart(dd.Run));
                    while (mUpdater != null)
                    {
                        TimeSpan dt = DateTime.Now - dataUpdateTimestamp;
                        int totalMs = (int)dt.TotalMilliseconds;
                        int toExpectMs = mNp.Settings.CodeCompletion.SuggestionTooltipDelay;
                        // Example: with a 500 ms delay and 200 ms elapsed, it sleeps 300 ms and
                        // checks again. A newer selection change moves the timestamp and extends
                        // the wait, while a negative elapsed time ends the wait.
                        if (totalMs >= 0 && totalMs < toExpectMs)
                        {
                            Thread.Sleep(toExpectMs - totalMs);
                            continue;
                        }
                        break;
                    }

                    if (dd.itemIndex != -1)
                    {
                        CompletionSession.ItemInfo info = dd.session.GetToolTipItem(dd.itemIndex, true);
                        // The details are built on this thread. Display is posted to the UI
                        // thread, where updateToolTipContent drops them if the selection has moved
                        // on.
                        BeginInvoke(new ThreadStart(delegate { dd.owner.updateToolTipContent(dd.itemIndex, info); }));
                    }
                }
            }
            catch { }

            // Under the lock: a change flagged by trig runs another pass. Otherwise sth is cleared
            // so that the next selection change starts a new thread.
            lock (oo)
                if (trig)
                {
                    trig = false;
                    continue;
                }
                else
                    sth = null;
            break;
        }
    }

    /// <summary>
    /// Captures the selection on the UI thread for the worker, mapped to a provider index, or -1
    /// when nothing is selected.
    /// </summary>
    class ToolTipRefresher
    {
        public CompletionSession session;
        public int itemIndex;
        public SmartSuggestionListForm owner;

        public void Run()
        {
            try
            {
                int w = owner.mListWindow.CategorizedSelection;
                if (w == -1)
                    itemIndex = -1;
                else
                    itemIndex = session.MapToSourceIndex(w);
                owner.mToolTip.Hide();
            }
            catch { }
        }
    };

    /// <summary>
    /// Tooltip worker thread, or null when none is running. trig marks a selection change not yet
    /// handled, and oo guards both fields.
    /// </summary>
    Thread sth;
    bool trig;
    object oo = new object();

    /// <summary>
    /// Called on every list selection change. It records the time and starts the worker if none is
    /// running. It also flags the change so that a running worker makes another pass.
    /// </summary>
    void TimeoutSelectionDataInvalidated(object sender, EventArgs e)
    {
        lock (oo)
        {
            dataUpdateTimestamp = DateTime.Now;
            if (sth == null)
            {
                this.sth = new Thread(this.QuestionInactivity);
                sth.Start();
            }
            trig = true;
        }
    }

    /// <summary>
    /// Shows the fetched details unless the selection has changed since they were requested. The
    /// tooltip is placed just right of the form, level with the selected row. Without both
    /// description and details, only the display text is shown.
    /// </summary>
    void updateToolTipContent(int index, CompletionSession.ItemInfo st)
    {
        try
        {
            if (mListWindow.CategorizedSelection == -1 || index != (mUpdater?.MapToSourceIndex(mListWindow.CategorizedSelection) ?? -1)) return;

            if (string.IsNullOrEmpty(st.DisplayText))
                mToolTip.Hide();
            else
            {
                Point p = new Point(Right + 1, Top + mListWindow.GetItemTopOffsetIndependentOfVAlignType());
                if (st.Description == null || st.Details == null)
                    mToolTip.show(p, Left, st.DisplayText, null, null, null);
                else
                    mToolTip.show(p, Left, st.DisplayText, st.Description, st.Details, st.ClickHandler);
            }
        }
        catch { }
    }

    /// <summary>
    /// Shared handler for the option buttons' CheckedChanged. It refreshes the list once the form
    /// has a handle.
    /// </summary>
    void TextAreaMouseTimeoutElapsed(object sender, EventArgs e)
    {
        if (IsHandleCreated)
            UpdateSuggestionCategories();
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        CompletionSession u = mUpdater;
        if (!Visible)
        {
            // mUpdater is cleared before saving so that handlers run during the save see no
            // session. SavePreferences then disposes it.
            mUpdater = null;

            if(u != null)
                u.SavePreferences(NonInheritedFirst, CompatibleFirst, FilterEnabled, ShowInaccessible);
            mToolTipTimer.Hide();
            mToolTip.Hide();
        }
        else if (u != null)
            u.LogLatency();
    }

    /// <summary>
    /// WS_EX_TOOLWINDOW keeps the popup out of the taskbar and the Alt+Tab list.
    /// </summary>
    protected override CreateParams CreateParams
    {
        get
        {
            const int WS_EX_TOOLWINDOW = 0x00000080;

            CreateParams ret = base.CreateParams;
            ret.ExStyle |= WS_EX_TOOLWINDOW;
            return ret;
        }
    }

    /// <summary>
    /// This button is not CheckOnClick, so its click flips the check itself and saves the new value
    /// to settings at once.
    /// </summary>
    private void SmartSuggestionCheckBoxCommandChange_CheckedChanged(object sender, EventArgs e)
    {
        mNp.Settings.CodeCompletion.SuggestNamesWhileTyping = mToolStripButtonSuggestNamesAsYouType.Checked = !mToolStripButtonSuggestNamesAsYouType.Checked;
        mNp.Settings.Save();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the toolbar and list control. It wires the four option buttons to
    /// TextAreaMouseTimeoutElapsed, list selection changes to the tooltip timer, double-click to
    /// commit, and row data requests to FillInTextDisplayData.
    /// </summary>
    private void InitializeComponent()
    {
        this.components = new System.ComponentModel.Container();
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SmartSuggestionListForm));
        toolStrip2 = new System.Windows.Forms.ToolStrip();
        mToolStripButtonSuggestNamesAsYouType = new System.Windows.Forms.ToolStripButton();
        mToolStripButtonLocalDataFirst = new System.Windows.Forms.ToolStripButton();
        mCompatibleDataFirst = new System.Windows.Forms.ToolStripButton();
        mFilter = new System.Windows.Forms.ToolStripButton();
        mToolStripButtonShowInaccessibleMembers = new System.Windows.Forms.ToolStripButton();
        mTimer = new System.Windows.Forms.Timer(this.components);
        mListWindow = new InternalListControl();
        toolStrip2.SuspendLayout();
        this.SuspendLayout();
        // 
        // tsNormalCodeBar
        // 
        toolStrip2.Dock = System.Windows.Forms.DockStyle.Bottom;
        toolStrip2.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            mToolStripButtonSuggestNamesAsYouType,
            mToolStripButtonLocalDataFirst,
            mCompatibleDataFirst,
            mFilter,
            mToolStripButtonShowInaccessibleMembers});
        toolStrip2.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.Flow;
        toolStrip2.Location = new System.Drawing.Point(0, 246);
        toolStrip2.Name = "tsNormalCodeBar";
        toolStrip2.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
        toolStrip2.Size = new System.Drawing.Size(395, 23);
        toolStrip2.TabIndex = 1;
        toolStrip2.Text = "toolStrip1";
        // 
        // tsbtnSuggestAsYouType
        // 
        mToolStripButtonSuggestNamesAsYouType.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
        mToolStripButtonSuggestNamesAsYouType.Image = ((System.Drawing.Image)(resources.GetObject("tsbtnSuggestAsYouType.Image")));
        mToolStripButtonSuggestNamesAsYouType.ImageTransparentColor = System.Drawing.Color.Magenta;
        mToolStripButtonSuggestNamesAsYouType.Name = "tsbtnSuggestAsYouType";
        mToolStripButtonSuggestNamesAsYouType.Size = new System.Drawing.Size(23, 20);
        mToolStripButtonSuggestNamesAsYouType.Text = "Suggest names as you type them";
        mToolStripButtonSuggestNamesAsYouType.Click += new System.EventHandler(SmartSuggestionCheckBoxCommandChange_CheckedChanged);
        // 
        // tsbtnNonInheritedFirst
        // 
        mToolStripButtonLocalDataFirst.CheckOnClick = true;
        mToolStripButtonLocalDataFirst.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
        mToolStripButtonLocalDataFirst.Image = ((System.Drawing.Image)(resources.GetObject("tsbtnNonInheritedFirst.Image")));
        mToolStripButtonLocalDataFirst.ImageTransparentColor = System.Drawing.Color.Magenta;
        mToolStripButtonLocalDataFirst.Name = "tsbtnNonInheritedFirst";
        mToolStripButtonLocalDataFirst.Size = new System.Drawing.Size(23, 20);
        mToolStripButtonLocalDataFirst.Text = "Show non-inherited members first";
        mToolStripButtonLocalDataFirst.CheckedChanged += new System.EventHandler(TextAreaMouseTimeoutElapsed);
        // 
        // tsbtnCompatibleFirst
        // 
        mCompatibleDataFirst.CheckOnClick = true;
        mCompatibleDataFirst.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
        mCompatibleDataFirst.Image = ((System.Drawing.Image)(resources.GetObject("tsbtnCompatibleFirst.Image")));
        mCompatibleDataFirst.ImageTransparentColor = System.Drawing.Color.Magenta;
        mCompatibleDataFirst.Name = "tsbtnCompatibleFirst";
        mCompatibleDataFirst.Size = new System.Drawing.Size(23, 20);
        mCompatibleDataFirst.Text = "Show members with compatible types first";
        mCompatibleDataFirst.CheckedChanged += new System.EventHandler(TextAreaMouseTimeoutElapsed);
        // 
        // tsbtnFilter
        // 
        mFilter.Checked = true;
        mFilter.CheckOnClick = true;
        mFilter.CheckState = System.Windows.Forms.CheckState.Checked;
        mFilter.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
        mFilter.Image = ((System.Drawing.Image)(resources.GetObject("tsbtnFilter.Image")));
        mFilter.ImageTransparentColor = System.Drawing.Color.Magenta;
        mFilter.Name = "tsbtnFilter";
        mFilter.Size = new System.Drawing.Size(23, 20);
        mFilter.Text = "Filter suggestions based on typed text";
        mFilter.CheckedChanged += new System.EventHandler(TextAreaMouseTimeoutElapsed);
        // 
        // tsbtnShowInaccessible
        // 
        mToolStripButtonShowInaccessibleMembers.CheckOnClick = true;
        mToolStripButtonShowInaccessibleMembers.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
        mToolStripButtonShowInaccessibleMembers.Image = ((System.Drawing.Image)(resources.GetObject("tsbtnShowInaccessible.Image")));
        mToolStripButtonShowInaccessibleMembers.ImageTransparentColor = System.Drawing.Color.Magenta;
        mToolStripButtonShowInaccessibleMembers.Name = "tsbtnShowInaccessible";
        mToolStripButtonShowInaccessibleMembers.Size = new System.Drawing.Size(23, 20);
        mToolStripButtonShowInaccessibleMembers.Text = "Show inaccessible members";
        mToolStripButtonShowInaccessibleMembers.CheckedChanged += new System.EventHandler(TextAreaMouseTimeoutElapsed);
        // 
        // suggestionListControl1
        // 
        mListWindow.Dock = System.Windows.Forms.DockStyle.Fill;
        mListWindow.Location = new System.Drawing.Point(0, 0);
        mListWindow.Name = "suggestionListControl1";
        mListWindow.Size = new System.Drawing.Size(395, 246);
        mListWindow.TabIndex = 0;
        mListWindow.TabStop = false;
        mListWindow.requestDataForDisplay += new InternalListControl.DataRequest(FillInTextDisplayData);
        mListWindow.TextAreaSelectedIndexChanged += new EventHandler(TimeoutSelectionDataInvalidated);
        mListWindow.DoubleClick += new System.EventHandler(CommitSelected);
        // 
        // SmartSuggestionListForm
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.ClientSize = new System.Drawing.Size(395, 269);
        this.Controls.Add(mListWindow);
        this.Controls.Add(toolStrip2);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
        this.KeyPreview = true;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = "SmartSuggestionListForm";
        this.ShowIcon = false;
        this.ShowInTaskbar = false;
        this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
        this.Text = "SmartSuggestionListForm";
        toolStrip2.ResumeLayout(false);
        toolStrip2.PerformLayout();
        this.ResumeLayout(false);
        this.PerformLayout();

    }

    System.ComponentModel.IContainer components = null;
    InternalListControl mListWindow;
    ToolStrip toolStrip2;
    ToolStripButton mToolStripButtonSuggestNamesAsYouType;
    System.Windows.Forms.Timer mTimer;
    private ToolStripButton mToolStripButtonLocalDataFirst;
    private ToolStripButton mCompatibleDataFirst;
    ToolStripButton mFilter;
    private ToolStripButton mToolStripButtonShowInaccessibleMembers;
}
