/*
 * Offers a suggestion bar above a source document when path mapping looks wrong for that file
 * during a debug session. The document bar calls LookupItem, which asks FindFixModel for a model
 * and shows it in one reused view. FindFixModel prefers a configure-mapping model when the file
 * was downloaded from elsewhere, and otherwise offers a diagnose model when every breakpoint on
 * the file failed to bind. The models' buttons call back into the host, and their hide actions set
 * a flag on this provider and raise SuggestionChanged.
 */
using CppProjectEngine.Interfaces;
using MeldeTia.Tools;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.Common_GUI;
using VisualGDB.WPF.SourceBars;

internal class PathFixSuggestionProvider : SuggestionProviderBase, IResultResolver, IDisposable
{
    readonly GdbCompletionHost _host;
    /// <summary>
    /// Holds the registration with the active session's document bar. It is null when there was no
    /// session or bar, and Dispose swaps it out so it is released only once.
    /// </summary>
    IDisposable _eventSubscription;
    EventHandler m_PathFixesChanged;
    PathFixSuggestionBarView _currentPathFix;
    DiagnoseFixModel _pathFixesProposalDocument;
    ConfigureMappingFixModel _currentPathFixLink;
    /// <summary>
    /// Set by HideSuggestions and never cleared here, so a temporary hide lasts as long as this
    /// provider does.
    /// </summary>
    bool _hidePathFixes = false;

    public event EventHandler SuggestionChanged
    {
        add { this.m_PathFixesChanged += value; }
        remove { this.m_PathFixesChanged -= value; }
    }

    public PathFixSuggestionProvider(GdbCompletionHost host)
    {
        _host = host;
        // With no active session or document bar, the null-conditional chain yields null and
        // nothing is attached.
        _eventSubscription = AppHost.ActionRunner.ActiveSession?.DocumentBar?.AttachDocument(this);
    }

    public IDocumentView LookupItem(string fileName)
    {
        var proposal = FindFixModel(fileName);
        if (proposal == null)
            return null;

        // One view is created lazily and reused for every document. Only its DataContext changes,
        // so the view shows whichever model was looked up last.
        if (_currentPathFix == null)
            _currentPathFix = new PathFixSuggestionBarView();

        _currentPathFix.Element.DataContext = proposal;
        return _currentPathFix;
    }

    public void Dispose()
    {
        // The exchange ensures only the first Dispose call, from any thread, gets the
        // subscription. Its release is queued through AppHost at background priority rather than
        // run inline.
        var subscription = Interlocked.Exchange(ref _eventSubscription, null);
        if (subscription == null)
            return;

        AppHost.BeginInvoke(() => subscription.Dispose(), DispatchPriority.Background);
    }

    private void HideSuggestions(bool dismissed)
    {
        _hidePathFixes = true;
        // A permanent hide turns off the shared setting, which FindFixModel checks on every call.
        // In both cases the event lets listeners look the item up again, and they now get null.
        if (dismissed)
            AppHost.ActionRunner.Settings.Common.Debug.ShowPathFixTooltip = false;

        this.m_PathFixesChanged?.Invoke(this, EventArgs.Empty);
    }

    public IPathSuggestionFixModel FindFixModel(string fileName)
    {
        if (fileName == null)
            return null;

        if (_hidePathFixes || !AppHost.ActionRunner.Settings.Common.Debug.ShowPathFixTooltip)
            return null;

        // A downloaded file takes precedence over the breakpoint checks. The model is rebuilt only
        // when the download source changes, so repeated lookups return the same instance.
        var downloadedFromPath = _host.SymbolRegistry?.GetDownloadedFromPath(fileName);
        if (downloadedFromPath != null)
        {
            if (_currentPathFixLink?.downloadSource != downloadedFromPath)
                _currentPathFixLink = new ConfigureMappingFixModel(this, downloadedFromPath);
            return _currentPathFixLink;
        }

        var breakpoints = _host.Session?.Options?.GetBreakpoints(false);
        // With no session, no options or no breakpoints there is nothing to diagnose.
        if (breakpoints.IsNullOrEmpty())
            return null;

        int unboundMatches = 0, boundMatches = 0;
        // Files are matched case-insensitively, and a matching breakpoint counts as bound if it
        // has locations. Example: two unbound and none bound gives a diagnose model, while one
        // bound among them gives null.
        foreach (var bp in breakpoints)
            if (StringComparer.InvariantCultureIgnoreCase.Compare(bp.Request2.File, fileName) == 0)
            {
                if (bp.HasLocations)
                    boundMatches++;
                else
                    unboundMatches++;
            }

        // The diagnosis is offered only when every matching breakpoint failed to bind. A single
        // bound breakpoint means the mapping works for this file. This line reads SymbolRegistry
        // with a null check, like the earlier access.
        if (unboundMatches > 0 && boundMatches == 0 && _host.SymbolRegistry?.PreventUsageOfDebugVolumesIfPossible != true)
        {
            // This cache check uses ordinal string equality, so a file name that differs from the
            // cached path only in case creates a new model.
            if (_pathFixesProposalDocument?.path != fileName)
                _pathFixesProposalDocument = new DiagnoseFixModel(this, fileName);
            return _pathFixesProposalDocument;
        }

        return null;
    }

    internal void RaiseChangedOnUiThread()
    {
        // Raises SuggestionChanged by way of AppHost.Invoke, unlike HideSuggestions, which raises
        // it directly on the caller's thread.
        AppHost.Invoke(() => m_PathFixesChanged?.Invoke(this, EventArgs.Empty));
    }

    /// <summary>
    /// Wraps the suggestion bar control for the document bar, docked at the top with AttachToBack
    /// set. Dispose only notifies Disposed subscribers.
    /// </summary>
    private class PathFixSuggestionBarView : IDocumentView, IDisposable
    {
        FrameworkElement _element;
        EventHandler _disposed;
        public bool AttachToBack => true;

        public PathFixSuggestionBarView()
        {
            Element = new PathFixSuggestionBar();
            DockPanel.SetDock(Element, Dock.Top);
        }

        public FrameworkElement Element
        {
            get { return _element; }
            set { _element = value; }
        }

        public event EventHandler Disposed
        {
            add { _disposed += value; }
            remove { _disposed -= value; }
        }

        public void Dispose()
        {
            _disposed?.Invoke(this, EventArgs.Empty);
        }

        public void OnDocumentLayoutChanged(EditorDocument[] newDocuments, DocumentChangeInfo[] changes)
        {
        }

        public void OnDocumentSaved()
        {
        }
    }

    /// <summary>
    /// The model shown when every breakpoint in path failed to bind. Execute asks the host to
    /// verify breakpoints for that file, and Hide forwards to the provider.
    /// </summary>
    private class DiagnoseFixModel : ObservableBase, IPathSuggestionFixModel
    {
        private readonly PathFixSuggestionProvider _provider;
        public readonly string path;
        public INamedCommand[] Commands => null;

        public DiagnoseFixModel(PathFixSuggestionProvider provider, string path)
        {
            _provider = provider;
            this.path = path;
        }

        public string Text => "Incorrect path mappings might be preventing breakpoints in this file from working correctly.";

        public string ButtonText => "Diagnose...";

        public string TemporaryHideText => "Don't suggest fixing paths until the next session";

        public string PermanentHideText => "Disable path mapping suggestions for all projects";


        public void Execute()
        {
            _provider._host.OnVerifyBreakpointsRequested(path);
        }

        public void Hide(bool inPermanently)
        {
            _provider.HideSuggestions(inPermanently);
        }
    }

    /// <summary>
    /// The model shown for a file fetched from downloadSource. Execute builds the path repair
    /// wizard for that source and hands it to the host to run, and Hide forwards to the provider.
    /// </summary>
    private class ConfigureMappingFixModel : ObservableBase, IPathSuggestionFixModel
    {
        private readonly PathFixSuggestionProvider _provider;
        public readonly string downloadSource;
        public INamedCommand[] Commands => null;

        public ConfigureMappingFixModel(PathFixSuggestionProvider provider, string downloadSource)
        {
            _provider = provider;
            this.downloadSource = downloadSource;
        }

        public string Text => "This file was downloaded from '" + downloadSource + "' because it is not covered by the existing path mapping rules.";

        public string ButtonText => "Configure Path Mapping...";

        public event EventHandler StateChanged;

        public string TemporaryHideText => "Don't suggest fixing paths until the next session";

        public string PermanentHideText => "Disable path mapping suggestions for all projects";


        public void Execute()
        {
            _provider._host.RunImportDownloadedSourceWizard(VisualGDB.WPF.Wizards.PathRepair.PathRepairWizard.RunForAutoDownloadedFile(_provider._host, downloadSource), null);
        }

        public void Hide(bool inPermanently)
        {
            _provider.HideSuggestions(inPermanently);
        }
    }
}
