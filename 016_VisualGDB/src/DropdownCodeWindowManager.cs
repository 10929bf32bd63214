/*
 * Manages a code editor window for the language service and keeps an extension-supplied adornment
 * on it in step with the source. AddAdornments subscribes to the host's Reparsed and Changed
 * events, which rebuild and tear down the adornment respectively, and RemoveAdornments
 * unsubscribes and tears it down. The adornment is built on a CodeWindowView, created once from
 * the primary view, which lets the extension attach WPF bars and native dropdown bars.
 * DropdownBarClient feeds those dropdown bars from DropdownEntry rows, uses the language service's
 * image list for icons, and passes user selections back to the rows.
 */
using System;
using System.Windows;
using MeldeTia.Tools;

internal class DropdownCodeWindowManager : Microsoft.VisualStudio.Package.CodeWindowManager
{
    private readonly CodeSource source;
    private DropdownCodeWindowManager.CodeWindowView view;
    private Adornment adornment;

    public DropdownCodeWindowManager(Microsoft.VisualStudio.TextManager.Interop.IVsCodeWindow codeWindow, CodeSource source) : base(source.Language, codeWindow, source)
    {
        this.source = source;
    }

    /// <summary>
    /// Reports whether this window sits inside another code window. If the query throws, the window
    /// is treated as nested and gets no adornment; a window without IVsCodeWindow2 counts as not
    /// nested.
    /// </summary>
    private bool IsNestedCodeWindow()
    {
        if (CodeWindow is Microsoft.VisualStudio.TextManager.Interop.IVsCodeWindow2 codeWindow2)
            try
            {
                codeWindow2.GetContainingCodeWindow(out var ppCodeWin);
                if (ppCodeWin != null)
                    return true;
            }
            catch
            {
                return true;
            }

        return false;
    }

    /// <summary>
    /// Builds the view once and caches it. When the primary view, its registered context or its
    /// hosted WPF view is missing, null is returned without caching, so a later call tries again.
    /// </summary>
    public ICodeWindowView GetView()
    {
        if (view == null)
        {
            CodeWindow.GetPrimaryView(out var primaryView);
            if (primaryView == null)
                return null;

            var doc = source.Host.viewRegistry.GetContext(primaryView);
            if (doc == null)
                return null;

            var wpfTextView = VisualGdbLanguageService.GetHostedView(primaryView);
            if (wpfTextView == null)
                return null;

            view = new DropdownCodeWindowManager.CodeWindowView(this, doc, wpfTextView, primaryView);
        }

        return view;
    }

    public override int AddAdornments()
    {
        var rc = base.AddAdornments();

        // Reparsed rebuilds the adornment and Changed removes it until the next reparse.
        // RemoveAdornments must detach these same handlers.
        source.Host.Reparsed += OnActivated;
        source.Host.Changed += OnDeactivated;
        UpdateDropdown(source.Host.Extension);
        return rc;
    }

    private void OnDeactivated(object sender, EventArgs e)
    {
        UpdateDropdown(null);
    }

    private void OnActivated(object sender, EventArgs e)
    {
        UpdateDropdown(source.Host.Extension);
    }

    public override int RemoveAdornments()
    {
        source.Host.Reparsed -= OnActivated;
        source.Host.Changed -= OnDeactivated;
        UpdateDropdown(null);
        return base.RemoveAdornments();
    }

    internal void UpdateDropdown(ISourceFile file)
    {
        // The previous adornment is disposed before anything new is built, so passing null only
        // clears it.
        ActionDisposable.DisposeAndClear<Adornment>(ref adornment);
        if (file != null && !IsNestedCodeWindow())
        {
            var wpfTextView = GetView();
            if (wpfTextView == null)
                return;

            // Extension is read again here and may be null, which leaves no adornment.
            adornment = source.Host.Extension?.CreateAdornment(wpfTextView);
        }
    }

    public override void OnSetFocus(Microsoft.VisualStudio.TextManager.Interop.IVsTextView textView)
    {
        base.OnSetFocus(textView);
        // The host is told on every focus gain and loss whether its window has focus.
        source.Host.SetActive(true);
    }

    public override void OnKillFocus(Microsoft.VisualStudio.TextManager.Interop.IVsTextView textView)
    {
        base.OnKillFocus(textView);
        source.Host.SetActive(false);
    }

    public override int OnNewView(Microsoft.VisualStudio.TextManager.Interop.IVsTextView textView)
    {
        return base.OnNewView(textView);
    }

    class CodeWindowView : AdornmentViewBase, ICodeWindowView
    {
        private DropdownCodeWindowManager manager;
        private GalleRio.IntelliSense.IEditorBarManager adornmentHost;
        private readonly Microsoft.VisualStudio.TextManager.Interop.IVsTextView textView;
        readonly EditorSession buffer;

        public CodeWindowView(DropdownCodeWindowManager owner, SnippetViewFilter filter, GalleRio.IntelliSense.IEditorBarManager textEditorAdapter, Microsoft.VisualStudio.TextManager.Interop.IVsTextView textView)
        {
            manager = owner;
            adornmentHost = textEditorAdapter;
            this.textView = textView;
            // Buffer is taken from the filter's view context once, at construction.
            buffer = filter.viewContext;
        }

        public EditorSession Buffer => buffer;

        public System.IDisposable CreateAdornment(object bar, bool toBack)
        {
            return adornmentHost.AttachWpfBar((FrameworkElement)bar, toBack);
        }

        public void ForceFocus()
        {
            textView.SendExplicitFocus();
        }

        /// <summary>
        /// Installs one dropdown bar whose combos are the given rows; disposing the returned object
        /// removes the bar. Returns null when the code window cannot host dropdown bars.
        /// </summary>
        public System.IDisposable AddDropdownBars(DropdownEntry[] rows)
        {
            var cw = manager.CodeWindow;
            if (cw is Microsoft.VisualStudio.TextManager.Interop.IVsDropdownBarManager iv)
            {
                // The image list is null when the language service is not a
                // VisualGdbLanguageService.
                iv.AddDropdownBar(rows.Length, new DropdownCodeWindowManager.DropdownBarClient((manager.LanguageService as VisualGdbLanguageService)?.ImageList, rows));
                return new ActionDisposable(() => iv.RemoveDropdownBar());
            }

            return null;
        }
    }

    public class DropdownBarClient : Microsoft.VisualStudio.TextManager.Interop.IVsDropdownBarClient
    {
        private readonly CppProjectEngine.Interfaces.ILanguageServiceImageList imageList;
        private DropdownEntry[] combos;
        private Microsoft.VisualStudio.TextManager.Interop.IVsDropdownBar dropdownBar;
        /// <summary>
        /// Index of the combo whose selection is being applied, or -1. OnEntriesChanged skips that
        /// combo, so a row that changes during its own Select does not trigger a refresh of the
        /// combo the user is working in.
        /// </summary>
        private int selectingCombo = -1;

        public DropdownBarClient(CppProjectEngine.Interfaces.ILanguageServiceImageList images, DropdownEntry[] rows)
        {
            combos = rows;
            imageList = images;
            foreach (var row in rows)
                row.EntriesChanged += OnEntriesChanged;
        }

        public int SetDropdownBar(Microsoft.VisualStudio.TextManager.Interop.IVsDropdownBar pDropdownBar)
        {
            dropdownBar = pDropdownBar;
            return Microsoft.VisualStudio.VSConstants.S_OK;
        }

        public int GetComboAttributes(int iCombo, out uint pcEntries, out uint puEntryType, out System.IntPtr phImageList)
        {
            puEntryType = (uint)(Microsoft.VisualStudio.TextManager.Interop.DROPDOWNENTRYTYPE.ENTRY_TEXT | Microsoft.VisualStudio.TextManager.Interop.DROPDOWNENTRYTYPE.ENTRY_IMAGE);
            // A missing combo, or a row without entries, reports zero entries.
            pcEntries = (uint)(combos.TryGet(iCombo)?.Entries?.Length ?? 0);
            phImageList = imageList.RawHandle;
            return Microsoft.VisualStudio.VSConstants.S_OK;
        }

        public int GetEntryText(int iCombo, int iIndex, out string ppszText)
        {
            // An index outside the combo yields null text.
            ppszText = combos.TryGet(iCombo)?.Entries?.TryGet(iIndex)?.Text;
            return Microsoft.VisualStudio.VSConstants.S_OK;
        }

        public int GetEntryAttributes(int iCombo, int iIndex, out uint pAttr)
        {
            pAttr = 0;
            // No per-entry attributes are supplied; E_NOTIMPL signals that this client provides
            // none.
            return Microsoft.VisualStudio.VSConstants.E_NOTIMPL;
        }

        /// <summary>
        /// A missing entry still yields an EnumSelection, and GetIndexOfKnownImage returns -1 for
        /// it.
        /// </summary>
        public int GetEntryImage(int iCombo, int iIndex, out int piImageIndex)
        {
            piImageIndex = imageList.GetIndexOfKnownImage(new EnumSelection(combos.TryGet(iCombo)?.Entries?.TryGet(iIndex)?.Icon));
            return Microsoft.VisualStudio.VSConstants.S_OK;
        }

        void OnEntriesChanged(object sender, EventArgs e)
        {
            // Refreshes every combo whose row raised the event, passing along the row's current
            // selected index.
            for (int i = 0; i < combos.Length; i++)
            {
                if (combos[i] == sender && i != selectingCombo)
                    dropdownBar?.RefreshCombo(i, combos[i].SelectedIndex);
            }
        }

        public int OnItemSelected(int iCombo, int iIndex)
        {
            var target = combos.TryGet(iCombo);
            if (target != null)
            {
                try
                {
                    selectingCombo = iCombo;
                    target.Select(iIndex);
                }
                finally
                {
                    // Cleared in finally so an exception from Select cannot leave refreshes
                    // suppressed for that combo.
                    selectingCombo = -1;
                }
            }

            return Microsoft.VisualStudio.VSConstants.S_OK;
        }

        public int OnItemChosen(int iCombo, int iIndex)
        {
            return Microsoft.VisualStudio.VSConstants.S_OK;
        }

        public int OnComboGetFocus(int iCombo)
        {
            return Microsoft.VisualStudio.VSConstants.S_OK;
        }

        public int GetComboTipText(int iCombo, out string pbstrText)
        {
            pbstrText = combos.TryGet(iCombo)?.ToolTip;
            return Microsoft.VisualStudio.VSConstants.S_OK;
        }
    }
}
