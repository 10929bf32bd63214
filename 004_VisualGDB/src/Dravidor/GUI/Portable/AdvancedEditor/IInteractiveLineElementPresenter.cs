using System.Windows;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// A presenter backed by a control that takes input; the control goes onto the interactive
	/// content layer.
	/// </summary>
	public interface IInteractiveLineElementPresenter : ILineElementPresenter
	{
		UIElement Control { get; }

		/// <summary>
		/// Called once the control has left the editor.
		/// </summary>
		void OnRemovedFromEditor();
	}
}
