namespace VisualGDB.Backend.IUP
{
	/// <summary>
	/// The error handler of the context that owns a package item (ArduinoPlatformItem.ownerContext).
	/// </summary>
	public class ExtendedErrorHandler
	{
	}
}
