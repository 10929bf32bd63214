/// <summary>
/// One file to parse: its path and kind (see NativeSourceStore.c_2).
/// </summary>
public struct ParseFileEntry
{
	public string Path;
	public CursorCategory Kind;
}
