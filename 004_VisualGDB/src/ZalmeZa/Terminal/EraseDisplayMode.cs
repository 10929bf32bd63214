namespace ZalmeZa.Terminal
{
	/// <summary>
	/// The argument of the erase-in-display sequence (CSI n J).
	/// </summary>
	public enum EraseDisplayMode
	{
		Below = 0,
		Above = 1,
		All = 2,
	}
}
