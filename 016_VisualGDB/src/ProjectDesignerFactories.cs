using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio;
using VisualGDB.GUI.Portable.Common;
using VisualGDB.Common_GUI.Configuration_editors;

internal class ProjectDesignerFactoryBase : EditorFactoryBase
{
	public ProjectDesignerFactoryBase(VisualGDB.VSPackage.VisualGDBPackageCommon Package) : base(Package)
	{ }

	protected override Microsoft.VisualStudio.Shell.WindowPane CreateWindowPane2(Microsoft.VisualStudio.Shell.ServiceProvider ServiceProvider)
	{
		throw new NotSupportedException("ProjectDesignerFactoryBase's CreateWindowPane() should never get called");
	}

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
		DocView = DocData = IntPtr.Zero;
		CommandUIGuid = GetType().GUID;
		pfCancel = 0;
		EditorCaption = null;

        // Opening a project from the solution may pass the solution hierarchy; the project node is
        // then taken from the nested hierarchy.
        var project = Hierarchy as ProjectNode;
        if (project == null)
        {
            var nestedHierarchyIID = typeof(IVsHierarchy).GUID;
            if (ErrorHandler.Succeeded(Hierarchy.GetNestedHierarchy(ItemId, ref nestedHierarchyIID, out var ptr, out var nestedItemId)) && ptr != IntPtr.Zero)
            {
                // The item id is converted to the nested hierarchy's numbering before the root
                // check below.
                ItemId = nestedItemId;
                try { project = Marshal.GetObjectForIUnknown(ptr) as ProjectNode; }
                finally { Marshal.Release(ptr); }
            }
        }

        // Only the root item of a project whose Object2 is a PresetsService is accepted.
        if (!(project?.Object2 is PresetsService presets && ItemId == VSConstants.VSITEMID_ROOT))
			throw new Exception("LinuxKernelProjectDesignerFactory can only edit settings for Linux Kernel projects");

		var window = new ProjectPropertiesPane(PackageServiceProvider, presets, GetType(), ".vkrnlproj");
		DocView = Marshal.GetIUnknownForObject(window);

		if (DocDataExisting != System.IntPtr.Zero)
		{
			// The existing document data is returned to the caller, so it takes its own reference.
			DocData = DocDataExisting;
			Marshal.AddRef(DocData);
		}
		else
		{
			DocData = Marshal.GetIUnknownForObject(window);
		}

		EditorCaption = "";
		return VSConstants.S_OK;
	}
}

[Guid("C37836F1-2CA8-4F4B-BA58-C50AAF37392D")]
internal class LinuxKernelProjectDesignerFactory : ProjectDesignerFactoryBase
{
	public LinuxKernelProjectDesignerFactory(VisualGDB.VSPackage.VisualGDBPackageCommon Package) : base(Package)
	{ }
}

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
		var model = new ProjectPropertiesEditModel(_presets, null);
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
