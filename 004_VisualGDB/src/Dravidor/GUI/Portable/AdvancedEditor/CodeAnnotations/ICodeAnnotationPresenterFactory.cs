using System.Windows;

namespace Dravidor.GUI.Portable.AdvancedEditor.CodeAnnotations
{
	/// <summary>
	/// Creates the control that presents a code annotation's popup content; null when the factory
	/// does not handle that content.
	/// </summary>
	public interface ICodeAnnotationPresenterFactory
	{
		UIElement CreatePresenter(IPopupHost content);
	}
}
