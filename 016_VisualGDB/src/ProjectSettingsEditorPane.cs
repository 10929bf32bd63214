/*
 * Edits a project's settings file through a WPF properties control. LoadDocument finds the
 * solution project that owns the file, builds an edit model for its configuration and assigns that
 * model to the control. Saves write the model back to the file and then invalidate the project's
 * configuration in the active session, if there is one.
 */
using System;
using System.Windows.Forms;
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using VisualGDB;
using VisualGDB.VSPackage;

internal class ProjectSettingsEditorPane : DocumentDataPane
{
	VisualGDB.Common_GUI.WPF.ProjectPropertiesControl3 control;
	const string SettingsExtension = ".vgdbsettings";

	public ProjectSettingsEditorPane(System.IServiceProvider serviceProvider, VisualGDBPackageCommon packageCommon) : base(serviceProvider, typeof(ViewerEditorFactory), SettingsExtension)
	{
		control = new VisualGDB.Common_GUI.WPF.ProjectPropertiesControl3();
		dte = (DTE)serviceProvider.GetService(typeof(DTE));
		package = packageCommon;
		Content = control;
		
		window = null;
	}

	private readonly DTE dte;
	private readonly VisualGDBPackageCommon package;
	private IWin32Window window;
	private IProjectInfo projectInfo;
	private string settingsFile;
	public override IWin32Window Window { get { return window; } }
	
	protected override void LoadDocument(string fileName)
	{
		var location = ProjectLocator.FindProjectBySettingsFile(dte, fileName);
		
		// This plain exception reaches LoadDocData's general handler, so it is reported and the
		// load returns E_FAIL.
		if (location.Project == null)
			throw new Exception("No project in the current solution corresponds to " + fileName + ". Cannot edit settings visually.");
			
		projectInfo = package.EnsureAddInIsInitialized(false).WrapProject(location.Project, true);
		
		var configuration = projectInfo.GetConfiguration(new ConfigurationIdentifier(location.Configuration.ConfigurationName, location.Configuration.PlatformName), true);
		control.Model = new VisualGDB.Common_GUI.Configuration_editors.ProjectPropertiesEditModel(new BuildTarget3(projectInfo.FullName, VCProjectAdapter.FromNativeProject(projectInfo.NativeProject)).GetProjectDescriptor(configuration.Configuration.NameIncludingPlatform, true), false, null, null, null);
		
		// Recorded last, so a failed load leaves the previous settings file in place.
		settingsFile = fileName;
	}

	/// <summary>
	/// A missing control or model counts as clean: the null Unsaved value becomes 0.
	/// </summary>
	public override int IsDocDataDirty(out int dirty) { var isDirty = control?.Model?.Unsaved; dirty = isDirty.GetValueOrDefault() ? 1 : 0; return 0; }
	
	private void SaveSettings(string fileName)
	{
		// No project has been wrapped yet, so there is nothing to save or invalidate.
		if (projectInfo == null)
			return;
		
		control?.Model?.Save(false, null, fileName, null);
		AppHost.ActionRunner.ActiveSession?.InvalidateProjectConfiguration2(projectInfo.FullName);
	}
	
	public override int Save(string fileName, int remember, uint format) { SaveSettings(fileName); return 0; }
	
	int recursionDepth = 0;
	
	public override int SaveDocData(VSSAVEFLAGS saveType, out string pbstrMkDocumentNew, out int pfSaveCanceled)
	{
		pbstrMkDocumentNew = settingsFile;
		pfSaveCanceled = 0;
		
		// If saving leads back into SaveDocData on this pane, the nested call returns S_OK at once
		// instead of saving again.
		if (recursionDepth != 0)
			return 0;
			
		++recursionDepth;
		try { SaveSettings(settingsFile); }
		finally { --recursionDepth; }
			
		return 0;
	}
}
