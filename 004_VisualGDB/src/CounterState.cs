/// <summary>
/// Mutable value type wrapping one int; assigning it copies the value, so each copy changes
/// independently.
/// </summary>
public struct CounterState
{
	public int Value;
}
