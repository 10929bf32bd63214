/// <summary>
/// A place in an editor view: a line, an element of that line and an offset inside that element.
/// With no element the offset counts in the line itself. The default value (no line) is not a
/// valid position.
/// </summary>
public struct CharPosition
{
	public readonly IInstructionNode Line;

	public readonly TokenMark Element;

	public readonly int Offset;

	public CharPosition(IInstructionNode line, TokenMark element, int offset)
	{
		Line = line;
		Element = element;
		Offset = offset;
	}

	public bool IsValid => Line != null;
}
