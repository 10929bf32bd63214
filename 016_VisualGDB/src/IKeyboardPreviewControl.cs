using GalleRio.GUI;

/// <summary>
/// A WPF tool-window control hosted by KeyboardPreviewToolWindow: a tool window whose key presses
/// the pane offers to it first (through IToolWindowWithKeyboardPreview when it implements that).
/// </summary>
public interface IKeyboardPreviewControl : IToolWindowBase
{
}
