namespace GardaTec
{
	/// <summary>
	/// What a virtual document is opened from (AddIn.GuiHostImpl.OpenVirtualDocument); no file reads a
	/// member of it, so it declares none.
	/// </summary>
	public interface VirtualDocumentFactory
	{
	}
}
