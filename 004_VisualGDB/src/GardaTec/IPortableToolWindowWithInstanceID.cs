namespace GardaTec
{
	/// <summary>
	/// A tool window that can be open more than once: each instance has an ID (null for the
	/// default instance) that the host keeps, so that the same instance is shown again.
	/// </summary>
	public interface IPortableToolWindowWithInstanceID : IPortableToolWindow
	{
		string InstanceID { get; }

		event ArgsEventHandler<IPortableToolWindow, InstanceIDChangedEventArgs> InstanceIDChanged;
	}
}
