using Dravidor.ObjectSystem.Keyboard;

namespace GardaTec
{
	/// <summary>
	/// A tool-window model that sees the window's key presses before the IDE handles them (the
	/// host passes each WM_KEYDOWN it can translate). Returning true consumes the key.
	/// </summary>
	public interface IPortableToolWindowWithKeyboardPreview
	{
		bool PreviewKeyPress(KeyShortcut shortcut);
	}
}
