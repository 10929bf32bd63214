/*
 * Exposes a settable width and a read-only minimum width for toolbar controls.
 */
namespace Dravidor.GUI.WPF.SmartTextEditors
{
	public interface IAutoStretchingToolBarControl
	{
		double Width { get; set; }
		double MinWidth { get; }
	}
}
