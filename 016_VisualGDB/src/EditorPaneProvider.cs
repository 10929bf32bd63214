/*
 * Creates editor panes around a WPF control. Each pane gets a new TControl, which is first passed
 * to the overridable InitializeControl hook and then wrapped in a private pane that hands loading
 * and closing on to the control.
 */
using System;

using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

using VisualGDB;
using VisualGDB.VSPackage;

public abstract class EditorPaneProvider<TControl> : EditorFactoryBase
where TControl : System.Windows.UIElement, GalleRio.GUI.IViewerPaneControl, new()
{
	private string fileExtension;
	
	protected EditorPaneProvider(VisualGDBPackageCommon package, string extension) : base(package)
	{
		fileExtension = extension;
	}
	
	protected override WindowPane CreateWindowPane2(ServiceProvider serviceProvider)
	{
		var tool = new TControl();
		InitializeControl(tool);
		
		return new ControlEditorPane(serviceProvider, fileExtension, tool);
	}
	
	protected virtual void InitializeControl(TControl control) { }
	
	private class ControlEditorPane : ControlDocumentPane<TControl>
	{
		/// <summary>
		/// Passes typeof(TControl) as the factory type, so GetClassID reports the control type's
		/// GUID.
		/// </summary>
		public ControlEditorPane(System.IServiceProvider serviceProvider, string extension, TControl tool) : base(serviceProvider, typeof(TControl), extension, tool) { }
		
		protected override void LoadDocument(string fileName) { editorControl.LoadDocument(fileName); }
		
		protected override void OnClose()
		{
			base.OnClose();
			editorControl.Close();
		}
	}
}
