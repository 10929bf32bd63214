/*
 * Exposes the root node of a remotely controlled project tree.
 */
namespace VisualGDB.AutoTests
{
	public interface IRemoteControlledAdvancedProject
	{
		IRemoteControlledProjectNode RootNode { get; }
	}
}
