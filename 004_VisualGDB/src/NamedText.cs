/// <summary>
/// Value type that wraps a single string Text field; in a default instance Text is null.
/// </summary>
public struct NamedText
{
	public string Text;
}
