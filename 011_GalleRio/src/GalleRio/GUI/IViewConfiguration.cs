/*
 * Supplies the leaf flags that are passed with scope lists to a navigation bar.
 */
namespace GalleRio.GUI
{
	public interface IViewConfiguration
	{
		IViewFlag[] LeafFlags { get; }
	}
}
