namespace VisualGDB.Backend.AdvancedAnalysis
{
	/// <summary>
	/// A set of watches that the session offers as one choice (such as all RTOS threads); its
	/// watches follow the target and are replaced when the target reports a new list.
	/// </summary>
	public class DynamicRealTimeWatchPreset
	{
		public string Name;
		public string UniqueID;
		public SavedRealTimeWatch[] Watches;
	}
}
