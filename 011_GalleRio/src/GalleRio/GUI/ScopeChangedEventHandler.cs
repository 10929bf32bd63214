/*
 * Signature for scope selection changes, reporting the bar and the new scope.
 */
namespace GalleRio.GUI
{
	public delegate void ScopeChangedEventHandler(IBaseNavigationBar bar, IScopeItem newScope);
}
