/*
 * Names the quick buttons and the handler signature that reports which button was pressed, with
 * the selected target.
 */
namespace GalleRio.GUI
{
	public enum QuickButtonType
	{
		Go,
		CodeExplorer,
	}

	public delegate void QuickButtonPressedHandler(IBaseNavigationBar bar, QuickButtonType type, ILeafItem selectedTargetItem);
}
