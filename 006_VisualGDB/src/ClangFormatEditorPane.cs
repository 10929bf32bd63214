/*
 * Editor factory pane that opens .clang-format files in a designer view. MapLogicalView maps the
 * designer or default logical view to the "Designer" physical view, and CreateEditorInstance
 * accepts only that view, and only once built-in clang-format styles could be read from the
 * language service. It reuses the text buffer passed in, or creates and sites a new one, then
 * wraps it in a ClangFormatEditorFrame that serves as the document view.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using VisualGDB.Editors;
using VisualGDB.VSPackage;

[Guid("54F7DCD7-B8B6-4974-8C42-5FF282A882CC")]
internal class ClangFormatEditorPane : ToolWindowPaneBase
{
	public const string ClangFormatFileName = ".clang-format";
	private const string DesignerViewName = "Designer";

	/// <summary>
	/// Style name to style text, keyed case-insensitively; null until loaded or when the language
	/// service returned none.
	/// </summary>
	private Dictionary<string, string> _builtInStyles;

	protected override WindowPane CreateWindowPane(ServiceProvider serviceProvider)
	{
		throw new NotSupportedException();
	}

	public override int MapLogicalView(ref Guid rguidLogicalView, out string pbstrPhysicalView)
	{
		if (rguidLogicalView == VSConstants.LOGVIEWID_Designer || rguidLogicalView == Guid.Empty)
		{
			pbstrPhysicalView = DesignerViewName;
			return VSConstants.S_OK;
		}
		return base.MapLogicalView(ref rguidLogicalView, out pbstrPhysicalView);
	}

	public ClangFormatEditorPane(VisualGDBPackageCommon package) : base(package)
	{
	}

	private void LoadBuiltInStyles()
	{
		// Loads once on success; while the field is still null, every CreateEditorInstance call
		// tries again.
		if (_builtInStyles != null)
			return;

		try
		{
			InnerLanguageService innerService = PackageServices.Instance.GetLanguageServiceHost()?.GetLanguageService()?.InnerService;
			KeyValuePair<string, string>[] styles = innerService?.GetBuiltInClangFormatStyles();
			if (styles == null)
				_builtInStyles = null;
			else
				_builtInStyles = DataExtensions.ToOverridingDictionary(styles, kv => kv.Key, kv => kv.Value, StringComparer.InvariantCultureIgnoreCase);
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "failed to query clang-format styles");
		}
	}

	public override int CreateEditorInstance(uint grfCreateDoc, string pszMkDocument, string pszPhysicalView, IVsHierarchy pvHier, uint itemid, IntPtr punkDocDataExisting,
		out IntPtr ppunkDocView, out IntPtr ppunkDocData, out string pbstrEditorCaption, out Guid pguidCmdUI, out int pgrfCDW)
	{
		LoadBuiltInStyles();
		// Declines other views and the case with no styles, so the frame is never handed null
		// styles.
		if (pszPhysicalView != DesignerViewName || _builtInStyles == null)
		{
			ppunkDocView = ppunkDocData = IntPtr.Zero;
			pbstrEditorCaption = null;
			pguidCmdUI = Guid.Empty;
			pgrfCDW = 0;
			return VSConstants.VS_E_UNSUPPORTEDFORMAT;
		}

		ppunkDocView = IntPtr.Zero;
		ppunkDocData = IntPtr.Zero;
		pguidCmdUI = GetType().GUID;
		pgrfCDW = 0;
		pbstrEditorCaption = null;

		IVsTextLines textLines;
		if (punkDocDataExisting != IntPtr.Zero)
		{
			// An existing document must already be a text buffer; anything else is reported as
			// incompatible.
			textLines = Marshal.GetObjectForIUnknown(punkDocDataExisting) as IVsTextLines;
			if (textLines == null)
				return VSConstants.VS_E_INCOMPATIBLEDOCDATA;
		}
		else
		{
			textLines = RemoteSourceFileEditorFactory.CreateInstance(PackageServiceProvider.GetService(typeof(SLocalRegistry)) as ILocalRegistry, typeof(VsTextBufferClass).GUID) as IVsTextLines
				?? throw new Exception("Failed to create a VS text buffer");
			(textLines as IObjectWithSite)?.SetSite(OleServiceProvider);
		}

		// The frame becomes the document view and the text buffer the document data.
		ClangFormatEditorFrame frame = new ClangFormatEditorFrame(PackageServiceProvider, textLines, _builtInStyles);
		ppunkDocView = Marshal.GetIUnknownForObject(frame);
		ppunkDocData = Marshal.GetIUnknownForObject(textLines);
		pbstrEditorCaption = "";
		return VSConstants.S_OK;
	}
}
