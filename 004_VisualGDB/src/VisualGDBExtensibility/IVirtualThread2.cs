namespace VisualGDBExtensibility
{
	/// <summary>
	/// A virtual thread that also reports its RTOS priority.
	/// </summary>
	public interface IVirtualThread2 : IVirtualThread
	{
		string Priority { get; }
	}
}
