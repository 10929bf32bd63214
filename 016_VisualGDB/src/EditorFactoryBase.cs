/*
 * Base for editor factories whose pane serves as both the view and the document data. The shell
 * calls SetSite first, which supplies the service provider that CreateEditorInstance passes to the
 * subclass's CreateWindowPane2. Only the primary logical view is mapped.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using VisualGDB.VSPackage;

public abstract class EditorFactoryBase : VisualGDB.ComHelperBase, Microsoft.VisualStudio.Shell.Interop.IVsEditorFactory
{
	protected Microsoft.VisualStudio.OLE.Interop.IServiceProvider oleServiceProvider;
	protected readonly VisualGDBPackageCommon packageCommon;

	protected abstract WindowPane CreateWindowPane2(ServiceProvider ServiceProvider);

	/// <summary>
	/// Null until SetSite has run.
	/// </summary>
	protected Microsoft.VisualStudio.Shell.ServiceProvider PackageServiceProvider { get; private set; }

	public EditorFactoryBase(VisualGDBPackageCommon package)
	{ packageCommon = package; }

	public int Close()
	{
		return 0;
	}

	public virtual int CreateEditorInstance(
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
	    packageCommon.EnsureAddInIsInitialized(false);
	    DocView = DocData = IntPtr.Zero;
		// Each subclass reports its own GUID attribute here.
		CommandUIGuid = GetType().GUID;
		pfCancel = 0;
        EditorCaption = null;
        // Rejected unless at least one of the open-file or silent flags is set.
        if ((CreateEditorFlags & (uint)(__VSCREATEEDITORFLAGS.CEF_OPENFILE | __VSCREATEEDITORFLAGS.CEF_SILENT)) == 0)
			return VSConstants.E_INVALIDARG;

		// The pane is its own document data, so existing data from another editor cannot be
		// shared.
		if (DocDataExisting != System.IntPtr.Zero)
			return VSConstants.VS_E_INCOMPATIBLEDOCDATA;

		var pane = CreateWindowPane2(this.PackageServiceProvider);
		DocView = Marshal.GetIUnknownForObject(pane);
		// The same pane object is handed out twice, once as the view and once as the data.
		DocData = Marshal.GetIUnknownForObject(pane);
		EditorCaption = "";
		return VSConstants.S_OK;
	}

	public virtual int MapLogicalView(ref Guid LogicalView, out string PhysicalView)
	{
		PhysicalView = null;
		if (LogicalView == VSConstants.LOGVIEWID_Primary)
			return VSConstants.S_OK;
		return VSConstants.E_NOTIMPL;
	}

	public int SetSite(Microsoft.VisualStudio.OLE.Interop.IServiceProvider Site)
	{
		oleServiceProvider = Site;
		PackageServiceProvider = new ServiceProvider(Site);
		return VSConstants.S_OK;
	}
}
