/*
 * A view configuration given as a list of labelled, checkable leaf flags.
 */
namespace CppProjectEngine.Interfaces
{
	public interface IViewConfiguration
	{
		IViewFlag[] LeafFlags { get; }
	}

	public interface IViewFlag
	{
		string Text { get; }
		bool IsChecked { get; set; }
	}
}
