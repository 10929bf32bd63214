using System.Windows;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// Shows one element of a line on one of the editor's layers.
	/// </summary>
	public interface ILineElementPresenter
	{
		LineElementLayoutKind LayoutKind { get; }
		ILineRelatedElementDestination Destination { get; }

		Size Measure(Size availableSize);
		void ArrangeOnLayer(ILineLayoutBuildingContext ctx, LineElementBounds bounds);
	}
}
