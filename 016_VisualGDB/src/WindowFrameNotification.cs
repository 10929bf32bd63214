/// <summary>
/// Event data for a document shown in a window frame: it adds the frame and a uint cookie to the
/// document.
/// </summary>
public class WindowFrameNotification : DocumentEventArgs
{
	public readonly uint Cookie;

	public readonly Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame WindowFrame;

	public WindowFrameNotification(DocumentTracker.OpenDocument2 document, uint cookie, Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame windowFrame)
		: base(document)
	{
		this.Cookie = cookie;
		this.WindowFrame = windowFrame;
	}
}
