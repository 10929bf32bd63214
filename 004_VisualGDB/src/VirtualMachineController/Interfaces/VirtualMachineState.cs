namespace VirtualMachineController.Interfaces
{
	/// <summary>
	/// Stopped is the first member, so it is the value of an unset state field.
	/// </summary>
	public enum VirtualMachineState
	{
		Stopped,
		Starting,
		Running,
		Failed,
		Paused
	}
}
