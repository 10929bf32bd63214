namespace VisualGDB.Backend.AdvancedAnalysis
{
	/// <summary>
	/// What the real-time watch window remembers between sessions (kept in the user's debug
	/// preferences, DebugPreferencesBase.RealTimeWatchPreferences): its watches, with the height
	/// of each graph and the data source it showed.
	/// </summary>
	public class RealTimeWatchPreferences
	{
		public SavedRealTimeWatch[] Watches;
	}
}
