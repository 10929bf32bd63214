namespace VisualGDB.Backend.Subsystems.Debugging
{
	/// <summary>
	/// The pending change that the Android debug page exports (BuildEventArgs.GetPendingChangesObject)
	/// when the run-as mode is switched to the gdbserver launcher started by the app.
	/// </summary>
	public class AndroidDebugSubsystemPendingChanges
	{
		/// <summary>
		/// The gdbserver launcher source is to be added to the project's main library.
		/// </summary>
		public bool GdbLauncherAddPending;
	}
}
