/*
 * Lets callers query IsEditable on any control implementing this contract.
 */
namespace Dravidor.GUI.WPF.Controls.ComboBoxes
{
	public interface IComboBoxLikeControl
	{
		bool IsEditable { get; }
	}
}
