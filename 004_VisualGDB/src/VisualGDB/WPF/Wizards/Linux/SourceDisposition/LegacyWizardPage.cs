using System.Windows.Forms;
using System.Windows.Forms.Integration;
using Dravidor.GUI.Portable.Dialogs;

namespace VisualGDB.WPF.Wizards.Linux.SourceDisposition
{
	/// <summary>
	/// A WPF wizard page in a Windows Forms wizard (LinuxSourceDispositionPageControllerBase.
	/// ToLegacyPage): the page controller's control, hosted to fill the page.
	/// </summary>
	class LegacyWizardPage : UserControl
	{
		public LegacyWizardPage(WizardPageController controller)
		{
			Controls.Add(new ElementHost { Dock = DockStyle.Fill, Child = controller.Control });
		}
	}
}
