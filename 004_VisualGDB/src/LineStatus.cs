/// <summary>
/// A token that the code-sense engine parsed, by the byte offset where it starts in the file.
/// </summary>
public struct LineStatus
{
	public int Offset;

	public override string ToString()
	{
		return Offset.ToString();
	}
}
