/// <summary>
/// A named service node made under another node of the object tree (DocumentHost.CreateService).
/// </summary>
public class ServiceContainer : DocumentHost
{
	public ServiceContainer(DocumentHost owner, string name, ServiceContainer inherited)
		: base(owner.ParentOS, owner, name)
	{
		Inherited = inherited;
	}

	/// <summary>
	/// The service of the same name under the owner's owner, or null.
	/// </summary>
	public ServiceContainer Inherited { get; }
}
