using System.Windows;
using Dravidor.GUI.Portable.Abstractions;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// A bar placed along one edge of the advanced editor (AdvancedEditorPresenter.AddEditorBar):
	/// its control is added to the editor's children and laid out along Edge.
	/// </summary>
	public interface IAdvancedEditorBar
	{
		FrameworkElement Control { get; }
		PortableDirection Edge { get; }
		int Order { get; }
	}
}
