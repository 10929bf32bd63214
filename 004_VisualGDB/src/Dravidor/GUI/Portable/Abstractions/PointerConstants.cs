/*
 * Mouse wheel multiplier of 120, the standard Windows delta for one wheel notch.
 */
namespace Dravidor.GUI.Portable.Abstractions
{
	public static class PointerConstants
	{
		public const double MouseWheelMultiplier = 120;
	}
}
