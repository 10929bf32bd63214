namespace CppProjectEngine.Interfaces
{
	/// <summary>
	/// A project whose code model comes from its build with every include directory in it (mbed,
	/// Arduino), so that no headers are discovered for it; it offers no more than the kind.
	/// </summary>
	public interface IProjectWithNoHeaderDiscovery
	{
	}
}
