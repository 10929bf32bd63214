/*
 * Names which mouse button was pressed or released; Invalid is the default.
 */
namespace Dravidor.GUI.Portable.Abstractions
{
	public enum PointerUpdateKind
	{
		Invalid,
		LeftButtonPressed,
		LeftButtonReleased,
		MiddleButtonPressed,
		MiddleButtonReleased,
		RightButtonPressed,
		RightButtonReleased,
	}
}
