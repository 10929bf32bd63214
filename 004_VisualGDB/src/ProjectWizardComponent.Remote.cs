public partial interface ProjectWizardComponent
{
	/// <summary>
	/// What the actions of this host learn from the remote machines they reach over its
	/// connections (the Windows shares a machine has mounted).
	/// </summary>
	RemoteHostServices Remote { get; }
}
