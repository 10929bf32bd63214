/// <summary>
/// Extends IEnableBase with an IsEnabled flag that can be both read and assigned.
/// </summary>
public interface IEnableable : IEnableBase
{
	bool IsEnabled { get; set; }
}
