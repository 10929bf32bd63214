using System.Windows.Forms;

/// <summary>
/// The base of the program's Windows Forms dialogs, shown modally through ShowModal.
/// </summary>
public class BaseDialog : Form
{
	/// <summary>
	/// Shows the dialog and waits until it is closed; returns how it was closed.
	/// </summary>
	public DialogResult ShowModal()
	{
		return ShowDialog();
	}
}
