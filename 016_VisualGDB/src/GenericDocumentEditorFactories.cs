/*
 * Two editor factories for trace data. Trace files use the generic control-based pane provider;
 * after base setup, the viewer's controller is linked to the add-in's tool commands, and the
 * add-in is initialized on demand. The trace data view builds its pane directly and attaches the
 * control's controller to the opened file through the tool command context, detaching it when the
 * pane closes.
 */
using System;
using System.Runtime.InteropServices;
using VisualGDB.VSPackage;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls;

[Guid("3FC733F1-928E-491E-9213-EEBD1A5C6DD4")]
public class TraceFileEditorFactory : EditorPaneProvider<VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.TraceFileViewerPaneControl>
{
	public const string TraceFileExtension = ".vgdbtrace";
	public TraceFileEditorFactory(VisualGDBPackageCommon Package) : base(Package, TraceFileExtension)
	{ }

	protected override void InitializeControl(VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.TraceFileViewerPaneControl Control)
	{
		base.InitializeControl(Control);
		Control.Controller.GUIHost = this.packageCommon.EnsureAddInIsInitialized(true).toolCommands;
	}
}

[Guid("07802BAC-40AE-43CE-90A5-A9B4EA4B5BE3")]
public class TraceDataViewFactory : EditorFactoryBase
{
    private VisualStudioColorProvider _reader;

    public TraceDataViewFactory(VisualGDB.VSPackage.VisualGDBPackageCommon Package) : base(Package)
	{
	    // Color provider read once at construction and passed to every control this factory
	    // creates.
	    _reader = Package.FontsAndColorsReader;
	}

	protected override Microsoft.VisualStudio.Shell.WindowPane CreateWindowPane2(Microsoft.VisualStudio.Shell.ServiceProvider ServiceProvider)
	{
		// The add-in is initialized here if needed, because its tool commands are required before
		// the pane exists.
		var commands = this.packageCommon.EnsureAddInIsInitialized(true).toolCommands;
	    return new TraceDataViewPane(this.PackageServiceProvider, commands, new TraceDataViewToolControl(_reader));
	}
	
	private class TraceDataViewPane : ControlDocumentPane<TraceDataViewToolControl>
	{
	    private readonly AddIn.ToolCommandSet _commands;
	    private IDisposable _tab;

	    public TraceDataViewPane(IServiceProvider AuxServiceProvider, AddIn.ToolCommandSet commands, TraceDataViewToolControl Content) : base(AuxServiceProvider, typeof(TraceDataViewFactory), null, Content)
	    {
	        _commands = commands;
	    }

		protected override void LoadDocument(string fileName)
		{
			// The returned handle keeps the controller attached to this file until OnClose
			// releases it.
			_tab = _commands.Context.AttachController(fileName, editorControl.Controller);
		}

	    protected override void OnClose()
	    {
	        base.OnClose();
            // Base close runs first, then the attachment handle is released through the field
            // reference.
            ActionDisposable.DisposeAndClear(ref _tab);
	    }
	}
}
