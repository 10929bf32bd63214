/*
 * Editor factory that opens a project properties pane for the root item of a project whose
 * business object is a presets service. It finds the project node either on the given hierarchy or
 * on a nested hierarchy under the item. The pane is returned as the view, and any existing
 * document data is reused. The Linux kernel factory only adds its own GUID, which becomes the
 * reported command UI GUID.
 */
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
		// Not reached, because CreateEditorInstance is overridden and builds the pane itself.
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

        var project = Hierarchy as ProjectNode;
        if (project == null)
        {
            var nestedHierarchyIID = typeof(IVsHierarchy).GUID;
            // The nested hierarchy pointer carries a reference that is released once the managed
            // object is taken from it; the item id switches to the nested item.
            if (ErrorHandler.Succeeded(Hierarchy.GetNestedHierarchy(ItemId, ref nestedHierarchyIID, out var ptr, out var nestedItemId)) && ptr != IntPtr.Zero)
            {
                ItemId = nestedItemId;
                try { project = Marshal.GetObjectForIUnknown(ptr) as ProjectNode; }
                finally { Marshal.Release(ptr); }
            }
        }

        // Only the root item of a project whose BusinessObject is a PresetsService is accepted.
        if (!(project?.BusinessObject is PresetsService presets && ItemId == VSConstants.VSITEMID_ROOT))
			throw new Exception("LinuxKernelProjectDesignerFactory can only edit settings for Linux Kernel projects");

		// The pane is given the concrete factory type and the project file extension.
		var window = new ProjectPropertiesPane(PackageServiceProvider, presets, GetType(), ".vkrnlproj");
		DocView = Marshal.GetIUnknownForObject(window);

		if (DocDataExisting != System.IntPtr.Zero)
		{
			DocData = DocDataExisting;
			// Returned through an out pointer, so it gets its own reference.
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
