namespace ObroVex.GUI.DialogWindows
{
	/// <summary>
	/// A model setting shown for editing in the endpoint model window; each kind of value has its
	/// own entry interface.
	/// </summary>
	public interface IConfigurationEntry
	{
	}
}
