/// <summary>
/// How traced memory is read: the width of a pointer on the target and the longest string read
/// where a string's own layout sets no limit.
/// </summary>
public class ReadSettings
{
	public readonly int PointerSize;
	public readonly int MaxStringLength;

	public ReadSettings(int pointerSize, int maxStringLength)
	{
		PointerSize = pointerSize;
		MaxStringLength = maxStringLength;
	}
}
