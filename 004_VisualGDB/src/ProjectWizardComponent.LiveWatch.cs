public partial interface ProjectWizardComponent
{
	/// <summary>
	/// The IDE's live-watch engine; null where the host offers none (the command line).
	/// </summary>
	ILiveWatchHost LiveWatch { get; }
}
