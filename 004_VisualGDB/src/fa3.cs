/// <summary>
/// One file to parse: its path and kind (see NativeSourceStore.c_2).
/// </summary>
public struct fa3
{
	public string a;
	public CursorCategory b;
}
