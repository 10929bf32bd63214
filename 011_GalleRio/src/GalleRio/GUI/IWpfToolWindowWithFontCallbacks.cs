/*
 * Joins a WPF tool window with the base tool window contract and lets it apply editor fonts and
 * colors.
 */
namespace GalleRio.GUI
{
	public interface IWpfToolWindowWithFontCallbacks : IWpfToolWindow, IToolWindowBase
	{
		void ApplyVisualSettings(GalleRio.CppEngine.IFontsAndColorsReader codeVisualSettingsProvider);
	}
}
