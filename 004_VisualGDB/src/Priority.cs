/// <summary>
/// Three priority levels, ordered by integer value from Low to High.
/// </summary>
[ComponentAttribute]
public enum Priority
{
	/// <summary>
	/// Low is 0, so an uninitialized Priority defaults to Low.
	/// </summary>
	Low = 0,
	Normal = 1,
	High = 2
}
