namespace MeldeTia.Tools
{
	/// <summary>
	/// An object that exists only to be locked on (VisualGDBServices.SyncRoot): a class of its own,
	/// so a lock taken on it is never confused with a lock on a string, a type or a shared instance.
	/// </summary>
	public class LockToken
	{
	}
}
