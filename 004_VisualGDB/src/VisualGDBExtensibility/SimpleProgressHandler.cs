namespace VisualGDBExtensibility
{
	/// <summary>
	/// Reports how much of a transfer is done, out of how much in all.
	/// </summary>
	public delegate void SimpleProgressHandler(long done, long total);
}
