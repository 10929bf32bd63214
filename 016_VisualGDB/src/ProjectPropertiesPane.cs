using System;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio;

/// <summary>
/// The document window of a project's properties designer (LinuxKernelProjectDesignerFactory
/// opens it for a PresetsService project): the project's properties editor on the model of its
/// active configuration.
/// </summary>
internal class ProjectPropertiesPane : DocumentDataPane, IProjectSettingsEditor
{
	private readonly VisualGDB.Common_GUI.WPF.ProjectPropertiesControl3 _control;
	private readonly EnvDTE.DTE _dte;
	private System.Windows.Forms.IWin32Window _window;
	private PresetsService _presets;

	public ProjectPropertiesPane(System.IServiceProvider serviceProvider, PresetsService presets, Type factoryType, string extension)
		: base(serviceProvider, factoryType, extension)
	{
		_control = new VisualGDB.Common_GUI.WPF.ProjectPropertiesControl3();
		_dte = (EnvDTE.DTE)serviceProvider.GetService(typeof(EnvDTE.DTE));
		_presets = presets;
		var model = new CMakeProjectDescriptor(_presets, null);
		_control.Model = model.CreateModel();
		// Registers this pane as the project's active editor; OnClose clears it again.
		_presets.SetActiveEditor(this);
		Content = _control;
		_window = null;
	}

	public override System.Windows.Forms.IWin32Window Window => _window;

	bool IProjectSettingsEditor.HasUnsavedChanges()
	{
		return _control.Model.Unsaved;
	}

	protected override void OnClose()
	{
		base.OnClose();
		_presets.SetActiveEditor(null);
	}

	protected override void LoadDocument(string fileName)
	{
	}

	/// <summary>
	/// Always reports clean and saves nothing here; pending changes are saved through SaveChanges
	/// on the model.
	/// </summary>
	public override int IsDocDataDirty(out int pfDirty)
	{
		pfDirty = 0;
		return VSConstants.S_OK;
	}

	public override int Save(string pszFilename, int fRemember, uint nFormatIndex)
	{
		return VSConstants.S_OK;
	}

	public override int SaveDocData(VSSAVEFLAGS dwSave, out string pbstrMkDocumentNew, out int pfSaveCanceled)
	{
		// Reports the project file path, so the shell links the saved document to that file.
		pbstrMkDocumentNew = _presets.GetFilePath();
		pfSaveCanceled = 0;
		return VSConstants.S_OK;
	}

	void IProjectSettingsEditor.SaveChanges(Action onCompleted)
	{
		_control.Model.Save(false, null, null, onCompleted);
	}
}
