/*
 * Provides a graphical editor for .clang-format files in Visual Studio. The factory loads the
 * built-in clang-format style table from the C++ language service, reuses or creates a text
 * buffer, and hands both to a frame that hosts a WPF settings control. The frame keeps the buffer
 * and the control in step in both directions. Changes made in the control are written back as
 * per-line edits, while outside text edits flag a pending reparse that reloads the whole buffer. A
 * dispatcher timer retries the first load until the buffer reports a file name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;
using VisualGDB.Common_GUI.WPF;

[Guid("54F7DCD7-B8B6-4974-8C42-5FF282A882CC")]
internal class ClangFormatEditorFactory : EditorFactoryBase
{
    public const string FileExtension = ".clang-format";
    /// <summary>
    /// The physical view name returned by MapLogicalView and required by CreateEditorInstance; the
    /// two must match or every open is declined.
    /// </summary>
    private const string LogicalView = "Designer";

    /// <summary>
    /// Case-insensitive map from built-in style name to value. It stays null until a load succeeds,
    /// and while it is null CreateEditorInstance declines to open.
    /// </summary>
    private Dictionary<string, string> _builtInStyles;

    protected override WindowPane CreateWindowPane2(ServiceProvider serviceProvider)
    {
        // Not reached from this factory, because CreateEditorInstance is overridden and builds the
        // frame itself.
        throw new NotSupportedException();
    }

    public override int MapLogicalView(ref Guid logicalView, out string physicalView)
    {
        // Both the designer view and the default (empty) view map to the designer. Other views go
        // to the base, which accepts only the primary view and gives it no physical name.
        if (logicalView == VSConstants.LOGVIEWID_Designer || logicalView == Guid.Empty)
        {
            physicalView = LogicalView;
            return VSConstants.S_OK;
        }

        return base.MapLogicalView(ref logicalView, out physicalView);
    }

    public ClangFormatEditorFactory(VisualGDB.VSPackage.VisualGDBPackageCommon Package)
        : base(Package)
    { }

    private void EnsureBuiltInStylesAreLoaded()
    {
        // Loaded lazily. An exception, or a null anywhere in the call chain, leaves the field
        // null, so the next editor open tries again.
        if (_builtInStyles == null)
        {
            try
            {
                _builtInStyles = VisualGDB.VSPackage.VisualGDBPackageCommon.ProvideActiveInstance(true)?.GetCppLanguageServiceInstance()?.InnerService?.ListBuiltInClangFormatStyles()
                    ?.ToOverridingDictionary(x => x.Key, x => x.Value, StringComparer.InvariantCultureIgnoreCase);
            }
            catch (Exception ex)
            {
                Diagnostics2.Log.Error(ex, "failed to query clang-format styles");
            }
        }
    }

    /// <summary>
    /// Unlike the base implementation, this makes no add-in initialization call and no open-flag
    /// check.
    /// </summary>
    public override int CreateEditorInstance(
        uint CreateEditorFlags,
        string DocumentMoniker,
        string PhysicalView,
        IVsHierarchy Hierarchy,
        uint ItemId,
        IntPtr DocDataExisting,
        out IntPtr DocView,
        out IntPtr DocData,
        out string EditorCaption,
        out Guid CommandUIGuid,
        out int pfCancel)
    {
        EnsureBuiltInStylesAreLoaded();
        // Returns VS_E_UNSUPPORTEDFORMAT for any other physical view, or when the styles could not
        // be loaded, so this factory supplies no editor in those cases.
        if (PhysicalView != LogicalView || _builtInStyles == null)
        {
            DocView = DocData = IntPtr.Zero;
            EditorCaption = null;
            CommandUIGuid = Guid.Empty;
            pfCancel = 0;
            return VSConstants.VS_E_UNSUPPORTEDFORMAT;
        }

        DocView = DocData = IntPtr.Zero;
        CommandUIGuid = GetType().GUID;
        pfCancel = 0;
        EditorCaption = null;

        IVsTextLines lines;
        // An already open document is shared only if its data is a text buffer; any other object
        // is rejected as incompatible.
        if (DocDataExisting != System.IntPtr.Zero)
        {
            lines = System.Runtime.InteropServices.Marshal.GetObjectForIUnknown(DocDataExisting) as IVsTextLines;
            if (lines == null)
                return VSConstants.VS_E_INCOMPATIBLEDOCDATA;
        }
        else
        {
            // Otherwise a new text buffer is created through the local registry and sited with the
            // shell's service provider, which is only available after SetSite has run.
            lines = VisualGDB.Editors.RemoteSourceFileEditorFactory.CreateInstance(PackageServiceProvider.GetService(typeof(SLocalRegistry)) as ILocalRegistry, typeof(VsTextBufferClass).GUID) as IVsTextLines
                    ?? throw new Exception("Failed to create a VS text buffer");
            (lines as Microsoft.VisualStudio.OLE.Interop.IObjectWithSite)?.SetSite(this.oleServiceProvider);
        }
        // Unlike the base factory, the view and the data are separate objects: the frame is the
        // view and the text buffer is the data. This lets later opens of the same document reuse
        // the buffer as existing data.
        var pane = new ClangFormatFrame(PackageServiceProvider, lines, _builtInStyles);

        DocView = Marshal.GetIUnknownForObject(pane);
        DocData = Marshal.GetIUnknownForObject(lines);
        EditorCaption = "";
        return VSConstants.S_OK;
    }
}

/// <summary>
/// Document pane that acts as the control's backend and listens to the buffer's line events. The
/// buffer holds the text, and the control holds a configuration object parsed from that text.
/// </summary>
internal class ClangFormatFrame : DocumentDataPane, Microsoft.VisualStudio.TextManager.Interop.IVsTextLinesEvents, VisualGDB.Common_GUI.WPF.ClangFormatEditorControl.IBackend
{
    private readonly Microsoft.VisualStudio.TextManager.Interop.IVsTextLines _lines;
    private readonly Microsoft.VisualStudio.Shell.Interop.IVsPersistDocData _persistDocData;
    private readonly System.Windows.Threading.DispatcherTimer _reloadTimer;
    private readonly System.IServiceProvider _serviceProvider;
    private readonly VisualGDB.Common_GUI.WPF.ClangFormatEditorControl _control;
    private Microsoft.VisualStudio.OLE.Interop.IConnectionPoint _connectionPoint;
    private uint _adviseCookie;

    /// <summary>
    /// Nonzero while this frame is writing to the buffer itself, so OnChangeLineText can tell its
    /// own edits from outside ones and does not request a reparse for them.
    /// </summary>
    private int _textLockCounter;

    /// <summary>
    /// Writes the control's current settings into the buffer as per-line edits rather than
    /// replacing the whole text, so lines that the comparison does not mention are left untouched.
    /// </summary>
    private void OnConfigurationUpdated(object sender, EventArgs e)
    {
        try
        {
            _textLockCounter++;

            var config = _control.Controller.GetConfigurationObjectForSaving();
            var oldText = VsTextExtensions.ReadAllLines(_lines);
            // Cleared because the buffer is about to match the control's state; the raised counter
            // stops the coming edits from setting it again.
            _control.Controller.ReparsePending = false;
            var diff = Enumerable.Reverse(new ClangFormatConfig(oldText).Compare(config)).OrderByDescending(x => x.Line).ThenBy(x => x.Priority).ToArray();

            int lastDeletionLine = -1;
            // Every inserted line uses the first line's ending.
            var eol = TextLinesExtensions.GetLineEnding(_lines, 0);
            foreach (var d in diff)
            {
                switch (d.Kind)
                {
                    // Inserts d.Text as a new line after line d.Line by appending a line break and
                    // the text to that line's end.
                    case ClangFormatConfig.ChangeKind.Unchanged:
                        VsTextExtensions.ReplaceText(_lines, new SourceCoordinates(d.Line, oldText[d.Line].Length), new SourceCoordinates(d.Line, oldText[d.Line].Length), eol + d.Text);
                        break;
                    case ClangFormatConfig.ChangeKind.Missing:
                        // Several entries can name the same removed line. Deleting it twice would
                        // remove the line that moved up into its place.
                        if (d.Line == lastDeletionLine)
                            continue;
                        // Removes the whole line, including its line break, from its start to the
                        // start of the next line.
                        VsTextExtensions.ReplaceText(_lines, new SourceCoordinates(d.Line, 0), new SourceCoordinates(d.Line + 1, 0), "");
                        lastDeletionLine = d.Line;
                        break;
                    case ClangFormatConfig.ChangeKind.Changed:
                        // Replaces only the line's content and keeps its line break.
                        VsTextExtensions.ReplaceText(_lines, new SourceCoordinates(d.Line, 0), new SourceCoordinates(d.Line, oldText[d.Line].Length), d.Text);
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            ErrorReporter.ReportException(ex);
        }
        finally
        {
            // Restored even after a failure, so later outside edits are still noticed.
            _textLockCounter--;
        }
    }

    private void ProcessReload()
    {
        // Proceeds only once the buffer implements IPersistFileFormat and reports a current file
        // name; until then it returns, and the timer retries every 100 ms.
        if (!(_lines is Microsoft.VisualStudio.Shell.Interop.IPersistFileFormat ff) || ErrorHandler.Failed(ff.GetCurFile(out var fileName, out _)) || fileName == null)
            return;

        LoadFile(fileName, _lines);
        // Stopped after the first attempt that had a file name, even if parsing failed and was
        // reported.
        _reloadTimer.Stop();
    }

    /// <summary>
    /// Parses the frame's buffer lines into a configuration object and attaches it to the
    /// controller, clearing the pending-reparse flag first.
    /// </summary>
    private void LoadFile(string name, IVsTextLines lines)
    {
        try
        {
            var text = VsTextExtensions.ReadAllLines(_lines);
            _control.Controller.ReparsePending = false;
            var config = new ClangFormatConfig(text).ToDocument();
            _control.Controller.AttachConfigurationObject(config);
        }
        catch (Exception ex)
        {
            ErrorReporter.ReportException(ex);
        }
    }

    private void OnOpenAsText(object sender, EventArgs e)
    {
        try
        {
            var path = VisualGdbLanguageService.GetDocumentPath(_lines);
            // Opens the same document path in the code view, which gives the plain text editor for
            // the document.
            VsShellUtilities.OpenDocument(_serviceProvider, path, VSConstants.LOGVIEWID_Code, out var _, out var __, out var _1);
        }
        catch (Exception ex)
        {
            ErrorReporter.ReportException(ex);
        }
    }

    /// <summary>
    /// Raised by the control to request a reparse; it reuses ProcessReload to read the whole buffer
    /// again.
    /// </summary>
    private void OnReparseRequested(object sender, EventArgs e)
    {
        try
        {
            ProcessReload();
        }
        catch (Exception ex)
        {
            ErrorReporter.ReportException(ex);
        }
    }

    public ClangFormatFrame(System.IServiceProvider serviceProvider, IVsTextLines lines, Dictionary<string, string> builtInStyles)
        : base(serviceProvider, typeof(ClangFormatEditorFactory), ".clang-format")
    {
        // The buffer must offer a connection point for text line events and must implement
        // IVsPersistDocData. The cast throws if it is not a connection-point container, and a
        // missing persist interface throws below.
        _lines = lines ?? throw new Exception("Cannot create clang-format frame without a lines object");
        var sink = typeof(Microsoft.VisualStudio.TextManager.Interop.IVsTextLinesEvents).GUID;
        ((Microsoft.VisualStudio.OLE.Interop.IConnectionPointContainer)lines).FindConnectionPoint(ref sink, out var cp);

        // The advise cookie is kept, so this subscription is removed when the pane is disposed.
        cp.Advise(this, out _adviseCookie);
        _connectionPoint = cp;


        _persistDocData = lines as Microsoft.VisualStudio.Shell.Interop.IVsPersistDocData 
                          ?? throw new Exception("Cannot create clang-format frame without a document data object");

        // The timer runs on the current thread's dispatcher, so its first tick cannot run before
        // this constructor returns and _control is set.
        _reloadTimer = new System.Windows.Threading.DispatcherTimer();
        _reloadTimer.Interval = TimeSpan.FromMilliseconds(100);
        _reloadTimer.Tick += (o, ea) => ProcessReload();
        _reloadTimer.Start();

        BuiltInStyles = builtInStyles;
        _serviceProvider = serviceProvider;
        _control = new VisualGDB.Common_GUI.WPF.ClangFormatEditorControl(this);
        _control.OpenAsTextClicked += this.OnOpenAsText;
        _control.ReparseRequested += this.OnReparseRequested;
        // Setting changes in the control flow back into the buffer through OnConfigurationUpdated.
        _control.Controller.SettingChanged += OnConfigurationUpdated;
        this.Content = _control;
    }

    protected override void LoadDocument(string fileName)
    {
        // Not supported; the document is loaded from the shared buffer by ProcessReload instead.
        throw new NotSupportedException();
    }

    protected override void Dispose(bool disposing)
    {
        // Unadvises once and drops the connection point, so a second Dispose call skips this step.
        if (disposing && _connectionPoint != null)
        {
            _connectionPoint.Unadvise(_adviseCookie);
            _connectionPoint = null;
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// The content is a WPF control set through Content, so no WinForms window is returned.
    /// </summary>
    public override System.Windows.Forms.IWin32Window Window => null;

    #region IVsTextLinesEvents Members

    public void OnChangeLineText(Microsoft.VisualStudio.TextManager.Interop.TextLineChange[] pTextLineChange, int fLast)
    {
        // Only outside edits mark the parsed settings as out of date, because edits made by
        // OnConfigurationUpdated run with the counter raised.
        if (_textLockCounter == 0)
            _control.Controller.ReparsePending = true;
    }

    public void OnChangeLineAttributes(int iFirstLine, int iLastLine)
    {
    }

    #endregion

    public Dictionary<string, string> BuiltInStyles { get; }

    /// <summary>
    /// Path of the edited document, as reported by the language service.
    /// </summary>
    public string StyleFilePath => VisualGdbLanguageService.GetDocumentPath(_lines);

    /// <summary>
    /// Lists the open documents that the C++ language service tracks and supports by file
    /// extension, each wrapped so that a style can be applied to it. It returns null after
    /// reporting an error, so callers must handle null.
    /// </summary>
    public VisualGDB.Common_GUI.WPF.ClangFormatEditorControl.IRunningDocument[] GetRunningDocuments()
    {
        try
        {
            var cppLS = VisualGDB.VSPackage.VisualGDBPackageCommon.ProvideActiveInstance().GetCppLanguageServiceInstance();
            var styleSource = cppLS.ServiceWrapper;
            return styleSource.DocumentTracker.OpenDocuments
                .Where(d => cppLS.IsSupportedFileExtension(System.IO.Path.GetExtension(d.Path.FullPath ?? "")))
                .ToArray()
                .Select(d => (VisualGDB.Common_GUI.WPF.ClangFormatEditorControl.IRunningDocument)new RunningDocument(styleSource, cppLS, d))
                .ToArray();
        }
        catch (Exception ex)
        {
            ErrorReporter.ReportException(ex);
            return null;
        }
    }

    public string GetStyleAsText()
    {
        // Lines are joined with CRLF whatever line endings the buffer itself uses.
        return string.Join("\r\n", VsTextExtensions.ReadAllLines(_lines));
    }

    /// <summary>
    /// Wraps one open document so the control can reformat it with a given style text.
    /// </summary>
    private class RunningDocument : VisualGDB.Common_GUI.WPF.ClangFormatEditorControl.IRunningDocument
    {
        private VisualGdbLanguageService _languageService;
        private CppLanguageService.CppLanguageServiceObject _cpp;
        private DocumentTracker.OpenDocument2 _document;

        public override string ToString()
        {
            // The document is shown by its path.
            return _document.Path.ToString();
        }

        public RunningDocument(VisualGdbLanguageService languageService, CppLanguageService.CppLanguageServiceObject cpp, DocumentTracker.OpenDocument2 document)
        {
            _languageService = languageService;
            _cpp = cpp;
            _document = document;
        }

        public void ApplyStyle(string style)
        {
            var buf = new TextViewEditor(_languageService, _document.TextLines, null, null);
            // Asks the C++ service for edits that format the whole file with the given style; a
            // null result leaves the document unchanged.
            var edits = _cpp.FormatSourceFileUsingCustomStyle(buf, _document.Path.FullPath, style);
            if (edits == null)
                return;

            CodeFormatter.ApplyChangeSet(buf, edits, null, null);
        }
    }
}
