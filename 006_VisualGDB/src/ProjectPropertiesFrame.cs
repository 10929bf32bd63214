/*
 * Document frame showing a project-properties control whose edit model is built from a
 * ProjectPropertiesHost. The frame registers itself as the host's editor on creation and
 * unregisters on close; saving goes through the host in SaveDocData, while IsDocDataDirty always
 * reports clean and Save does nothing. The host can ask whether the model has unsaved changes and
 * have them applied.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Windows.Forms;
using VisualGDB.GUI.Portable.Common;

internal class ProjectPropertiesFrame : DocumentFrameBase, IProjectPropertiesEditor
{
	private readonly InnerProjectPropertiesControl _control;
	private IWin32Window _owner;
	private ProjectPropertiesHost _host;

	public ProjectPropertiesFrame(IServiceProvider serviceProvider, ProjectPropertiesHost host, Type editorFactoryType, string extension)
		: base(serviceProvider, editorFactoryType, extension)
	{
		_control = new InnerProjectPropertiesControl();
		_host = host;
		ProjectPropertiesEditModel editModel = new ProjectPropertiesEditModel(_host, null);
		_control.Model = editModel.CreateEditModel();
		_host.SetEditor(this);
		Content = _control;
		_owner = null;
	}

	public override IWin32Window Owner => _owner;

	bool IProjectPropertiesEditor.IsModelDirty => _control.Model.HasUnsavedChanges();

	protected override void OnClose()
	{
		base.OnClose();
		// Detached after the base close so the host stops referring to a closed frame.
		_host.SetEditor(null);
	}

	protected override void SetDocumentName(string fileName)
	{
	}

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
		// The host's return value is handed back as the new document name.
		pbstrMkDocumentNew = _host.Save();
		pfSaveCanceled = 0;
		return VSConstants.S_OK;
	}

	void IProjectPropertiesEditor.ApplyChanges(Action onCompleted)
	{
		_control.Model.Apply(false, null, null, onCompleted);
	}
}
