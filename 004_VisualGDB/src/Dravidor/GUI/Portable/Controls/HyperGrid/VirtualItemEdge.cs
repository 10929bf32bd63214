/*
 * Defines two values, Start and End, that name either end of an item.
 */
namespace Dravidor.GUI.Portable.Controls.HyperGrid
{
	public enum VirtualItemEdge
	{
		Start,
		End,
	}
}
