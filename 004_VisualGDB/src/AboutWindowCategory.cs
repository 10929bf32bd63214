/// <summary>
/// The buttons of the About window, as its model reports them to the presenter.
/// </summary>
public enum AboutWindowCategory
{
	/// <summary>Enter or change the licence key.</summary>
	ChangeKey,
	/// <summary>Extend the support period (opens the upgrade page).</summary>
	Extend,
	/// <summary>Delete the registration and go back to the trial.</summary>
	UnregisterCommunity,
}
