/*
 * Declares a labeled option whose checked state can be read and changed.
 */
namespace GalleRio.GUI
{
	public interface IViewFlag
	{
		string Text { get; }
		bool IsChecked { get; set; }
	}
}
