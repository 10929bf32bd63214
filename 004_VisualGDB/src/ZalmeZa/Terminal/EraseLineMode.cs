namespace ZalmeZa.Terminal
{
	/// <summary>
	/// The argument of the erase-in-line sequence (CSI n K).
	/// </summary>
	public enum EraseLineMode
	{
		Right = 0,
		Left = 1,
		All = 2,
	}
}
