public static partial class AppHost
{
	/// <summary>
	/// The object tree of this process, in which the portable tool-window models of the IDE
	/// package live (GetServices is their services node).
	/// </summary>
	public static readonly ObjectTreeCore Core = new ObjectTreeCore();
}
