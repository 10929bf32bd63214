/*
 * Declares a scope entry that is itself a leaf and also holds child leaves.
 */
namespace GalleRio.GUI
{
	public interface IScopeItem : ILeafItem
	{
		ILeafItem[] Leaves { get; }
	}
}
