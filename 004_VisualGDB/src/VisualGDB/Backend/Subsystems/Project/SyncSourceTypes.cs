namespace VisualGDB.Backend.Subsystems.Project
{
	/// <summary>
	/// Where a synchronized directory comes from: the project's own settings, or the device that the
	/// project targets (WindowsProjectSubsystem.ApplyState writes only the device entries back to the
	/// project's XML settings, replacing the saved ones with the same UniqueID).
	/// </summary>
	public enum SyncSourceTypes
	{
		Project,
		Device,
	}
}
