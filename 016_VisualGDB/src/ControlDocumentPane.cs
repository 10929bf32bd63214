/*
 * Hosts a WPF element as a document pane: the constructor stores the control and makes it the
 * pane's Content.
 */
using System.Windows;

using Microsoft.VisualStudio.Shell;

public abstract class ControlDocumentPane<TControl> : DocumentDataPane where TControl : UIElement
{
	protected readonly TControl editorControl;
	
	protected ControlDocumentPane(System.IServiceProvider serviceProvider, System.Type factoryType, string extension, TControl control) : base(serviceProvider, factoryType, extension)
	{
		editorControl = control;
		Content = editorControl;
	}

	/// <summary>
	/// Returns null when the control does not implement the requested interface.
	/// </summary>
	public override IInterface GetEditorInterface<IInterface>() { return editorControl as IInterface; }
}
