/// <summary>
/// The source of an edit made by typing: the character typed (null when the edit typed none, such
/// as a paste), so that a document's edit handlers can react to it (completion triggers).
/// </summary>
public class CharInfo : InsertInfo
{
	public char? Char { get; }

	public CharInfo(char? ch)
	{
		Char = ch;
	}
}
