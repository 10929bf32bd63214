/*
 * Edits an integration test set that is stored as XML and shown in a TestSetEditControl. Saving
 * serializes the control's test set, calls AppHost.NotifyTestSetSaved and clears the unsaved flag.
 * Panes subscribed to AppHost.TestSetSaved reload when the saved path matches their own file. When
 * the control asks to record a new test, the pane saves pending edits and then starts recording
 * for the project that owns the file.
 */
using System;
using System.IO;

using EnvDTE;

using BSPEngine;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

using VisualGDB.VSPackage;
using VisualGDB.Backend.Embedded.IntegrationTests;
using VisualGDB.WPF.IntegrationTests;

using Microsoft.VisualStudio;

internal class TestSetEditorPane : AutoCreateControlPane<TestSetEditControl>
{
	private VisualGDBPackageCommon package;
	public const string TestSetExtension = ".vgdbtests";

	public TestSetEditorPane(System.IServiceProvider serviceProvider, VisualGDBPackageCommon packageCommon) : base(serviceProvider, typeof(ViewerEditorFactory), TestSetExtension) { package = packageCommon; editorControl.RecordNewTest += OnRecordNewTest; AppHost.TestSetSaved += OnTestSetSaved; }
	/// <summary>
	/// The reload runs through AppHost.Invoke and compares paths without regard to case, so
	/// another spelling of the same file still matches.
	/// </summary>
	private void OnTestSetSaved(string path) { AppHost.Invoke(new Action(() => { if (CurrentFile != null && StringComparer.InvariantCultureIgnoreCase.Compare(path, CurrentFile) == 0) LoadDocument(CurrentFile); })); }
	/// <summary>
	/// Unsubscribing from the AppHost event stops a disposed pane from reloading after later saves.
	/// </summary>
	protected override void Dispose(bool disposing) { base.Dispose(disposing); AppHost.TestSetSaved -= OnTestSetSaved; }
	/// <summary>
	/// Pending edits are written first, since recording is given the file path rather than the
	/// control's test set. Recording runs only if the file is open in a hierarchy whose root object
	/// is an EnvDTE.Project.
	/// </summary>
	private void OnRecordNewTest(object sender, EventArgs e) { if (editorControl.IsUnsaved) SaveTestSet(CurrentFile); Microsoft.VisualStudio.Shell.Interop.IVsUIHierarchy hierarchy; uint itemId; Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame frame; if (Microsoft.VisualStudio.Shell.VsShellUtilities.IsDocumentOpen(new Microsoft.VisualStudio.Shell.ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)(GetService(typeof(DTE)) as DTE)), CurrentFile, System.Guid.Empty, out hierarchy, out itemId, out frame) && hierarchy != null) { object extObject = null; hierarchy.GetProperty(Microsoft.VisualStudio.VSConstants.VSITEMID_ROOT, (int)Microsoft.VisualStudio.Shell.Interop.__VSHPROPID.VSHPROPID_ExtObject, out extObject); var project = extObject as EnvDTE.Project; if (project != null) AddIn.RecordIntegrationTest.DoExecute(package.EnsureAddInIsInitialized(false), project, CurrentFile); } }
	/// <summary>
	/// For C:\tests\a.vgdbtests, BaseDir becomes C:\tests before the XML is deserialized into the
	/// control.
	/// </summary>
	protected override void LoadDocument(string fileName) { editorControl.BaseDir = System.IO.Path.GetDirectoryName(fileName); editorControl.TestSet = XmlTools.LoadObject<VisualGDBTestSet>(fileName); }
	
	public override int IsDocDataDirty(out int dirty)
	{
		dirty = editorControl.IsUnsaved ? 1 : 0;
		return 0;
	}
	
	private void SaveTestSet(string fileName)
	{
		var testSet = editorControl.TestSet;
		// Nothing is written when no test set is loaded or when CurrentFile is null, as it is
		// before any load.
		if (testSet == null || fileName == null)
			return;
			
		XmlTools.SaveObject(testSet, fileName);
		AppHost.NotifyTestSetSaved(fileName);
		editorControl.IsUnsaved = false;
	}
	
	public override int Save(string fileName, int remember, uint format)
	{
		SaveTestSet(fileName);
		return 0;
	}
	
	public override int SaveDocData(VSSAVEFLAGS saveType, out string pbstrMkDocumentNew, out int pfSaveCanceled)
	{
		pbstrMkDocumentNew = CurrentFile;
		pfSaveCanceled = 0;
		SaveTestSet(CurrentFile);
		return 0;
	}
}
