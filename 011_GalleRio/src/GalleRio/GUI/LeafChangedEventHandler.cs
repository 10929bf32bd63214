/*
 * Signature for leaf selection changes, reporting the bar, the new scope and the new leaf index.
 */
namespace GalleRio.GUI
{
	public delegate void LeafChangedEventHandler(IBaseNavigationBar bar, IScopeItem newScope, int newLeaf);
}
