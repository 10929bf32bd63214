/*
 * Builds its own control: each pane gets a fresh TControl from its parameterless constructor and
 * hands it to ControlDocumentPane.
 */
using System.Windows;

public abstract class AutoCreateControlPane<TControl> : ControlDocumentPane<TControl>
where TControl : UIElement, new()
{
	protected AutoCreateControlPane(System.IServiceProvider serviceProvider, System.Type factoryType, string extension) : base(serviceProvider, factoryType, extension, new TControl()) { }
}
