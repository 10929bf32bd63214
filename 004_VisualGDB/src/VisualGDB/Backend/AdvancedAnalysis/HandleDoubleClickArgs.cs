namespace VisualGDB.Backend.AdvancedAnalysis
{
	/// <summary>
	/// A double click on a scalar graph: the timestamp under the mouse.
	/// </summary>
	public class HandleDoubleClickArgs
	{
		public ulong Timestamp;
	}
}
