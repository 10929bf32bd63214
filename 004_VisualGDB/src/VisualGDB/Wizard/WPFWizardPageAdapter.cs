using System.Windows.Forms;
using System.Windows.Forms.Integration;
using Dravidor.GUI.Portable.Dialogs;

namespace VisualGDB.Wizard
{
	/// <summary>
	/// A WPF wizard page (WizardPageController) as a page of the classic wizard form: its control
	/// is hosted to fill the page; entering it forward prepares it as shown normally (the first
	/// time also as loading), leaving it forward commits it (its ExportData), and it is Visible
	/// while the controller's page is enabled.
	/// </summary>
	public class WPFWizardPageAdapter : IWizardPage
	{
		readonly WizardPageController _Controller;
		readonly UserControl _Host = new UserControl();
		bool _Loaded;

		public WPFWizardPageAdapter(WizardPageController controller)
		{
			_Controller = controller;
			_Host.Controls.Add(new ElementHost { Dock = DockStyle.Fill, Child = controller.Control });
		}

		public string Title => _Controller.Title;
		public Control PageControl => _Host;

		public bool Visible
		{
			get => _Controller.PageEnabled;
			set => _Controller.PageEnabled = value;
		}

		public event WizardPageEventHandler LoadData;
		public event WizardPageEventHandler ExportData;

		public void OnLoadData()
		{
			if (!_Loaded)
			{
				_Loaded = true;
				_Controller.PreparePage(PageActivationMode.WizardLoading);
			}
			_Controller.PreparePage(PageActivationMode.PageShownNormally);
			LoadData?.Invoke(this);
		}

		/// <summary>
		/// In the classic wizard the pages after this one read what it exports, so the page is
		/// committed as completing whenever it is left forward.
		/// </summary>
		public void OnExportData()
		{
			_Controller.CommitPage(PageCommitMode.WizardCompleting);
			ExportData?.Invoke(this);
		}

		public string ValidationError => _Controller.CurrentErrorMessage;
	}
}
