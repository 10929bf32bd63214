/// <summary>
/// The root of the program's object tree (AppHost.Core): the tree with its log manager, its root
/// node and the services node that the tool-window models are made under, so that their logs
/// and the services they create have one place in the tree.
/// </summary>
public class ObjectTreeCore
{
	const string ServicesNodeName = "Services";

	readonly DocumentHost _Root = new DocumentHost(new ObjectTree(), null, "Root");

	/// <summary>
	/// The same services node on every call; made the first time.
	/// </summary>
	public ServiceContainer GetServices() => _Root.CreateService(ServicesNodeName, null);
}
