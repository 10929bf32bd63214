using Dravidor.GUI.Portable.Abstractions;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// A presenter that only draws; its visual (if any) goes onto a static content layer.
	/// </summary>
	public interface IStaticLineElementPresenter : ILineElementPresenter
	{
		PortableDrawingVisual Visual { get; }
	}
}
