namespace VisualGDB.Backend.Subsystems.Debugging
{
	/// <summary>
	/// The user's preferences of the remote debug subsystem ("com.visualgdb.debug.remote"), kept in
	/// the project's .user file: the ones every debug session keeps, and nothing of its own.
	/// </summary>
	public class RemoteDebugSubsystemPreferences : VisualGDB.VisualGDBUserPreferences.DebugPreferencesBase
	{
	}
}
