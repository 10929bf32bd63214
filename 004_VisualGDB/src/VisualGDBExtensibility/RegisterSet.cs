namespace VisualGDBExtensibility
{
	/// <summary>
	/// The registers of a session's target (ILifecycle.Registers); a script debugger has none.
	/// </summary>
	public interface RegisterSet
	{
	}
}
