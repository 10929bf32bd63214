/*
 * Browse object of a remote project node, with property pages and lookup by name and category.
 */
namespace VisualGDB.AutoTests
{
	public interface IRemoteControlledBrowseObject
	{
		IRemoteControlledPropertyPage[] PropertyPages { get; }
		IRemoteControlledPropertyPage TryGetPage(string name, string category = null);

		string InstanceName { get; }
		string ClassName { get; }
	}
}
