using Dravidor.ObjectSystem.Keyboard;

namespace GardaTec
{
	/// <summary>
	/// A tool-window control that sees the window's key presses before the IDE handles them.
	/// Returning true consumes the key; otherwise Escape is still offered to the focused smart text
	/// box.
	/// </summary>
	public interface IToolWindowWithKeyboardPreview
	{
		bool PreviewKeyPress(KeyShortcut shortcut);
	}
}
