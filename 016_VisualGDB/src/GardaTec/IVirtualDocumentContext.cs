namespace GardaTec
{
	/// <summary>
	/// A document that exists only in the IDE (AddIn.GuiHostImpl.OpenVirtualDocument, which the package
	/// does not support); no file reads a member of it, so it declares none.
	/// </summary>
	public interface IVirtualDocumentContext
	{
	}
}
