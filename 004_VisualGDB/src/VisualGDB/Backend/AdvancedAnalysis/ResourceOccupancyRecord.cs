namespace VisualGDB.Backend.AdvancedAnalysis
{
	/// <summary>
	/// A resource held from Start for Length ticks; Tag names the holder (may be null).
	/// </summary>
	public struct ResourceOccupancyRecord
	{
		public ulong Start;
		public ulong Length;
		public string Tag;
	}
}
