/// <summary>
/// Static container for a toggle-state contract that adds visibility and read-only flags to an
/// endpoint pair.
/// </summary>
public static class ToggleStates
{
	public interface IToggleState : IEndpointPair
	{
		bool IsVisible { get; }
		bool IsReadOnly { get; }
	}
}
