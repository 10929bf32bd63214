namespace VisualGDB.Cores
{
	/// <summary>
	/// How a plotted graph is drawn: c normally, e highlighted (the one under the cursor).
	/// </summary>
	public enum WatchStatus
	{
		c,
		e,
	}
}
