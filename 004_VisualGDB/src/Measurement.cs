/// <summary>
/// Value type that holds an item count, a 64-bit size and a validity flag.
/// </summary>
public struct Measurement
{
	public int Count;
	public long Size;
	public bool IsValid;
}
