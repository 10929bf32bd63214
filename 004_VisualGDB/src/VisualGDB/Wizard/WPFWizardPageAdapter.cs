using System.Windows.Forms;
using System.Windows.Forms.Integration;
using Dravidor.GUI.Portable.Dialogs;

namespace VisualGDB.Wizard
{
	/// <summary>
	/// A WPF wizard page (WizardPageController) as a page of the classic wizard form: its control
	/// is hosted to fill the page; entering it forward prepares it as shown normally (the first
	/// time also as loading; LoadData is raised with its ConfigurePage), leaving it forward commits
	/// it (its ExportData), and it is Visible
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
			// The page is given its data where the WPF wizard gives it: on a normal showing,
			// before the controller's own preparation that follows it.
			_Controller.ConfigurePage += c => LoadData?.Invoke(this);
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
		}

		/// <summary>
		/// Leaving the page forward commits it as the next page being selected (its checks and the
		/// work it does then); as the pages after it read what it exports, it is also committed as
		/// completing whenever it is left forward.
		/// </summary>
		public void OnExportData()
		{
			_Controller.CommitPage(PageCommitMode.NextPageSelected);
			_Controller.CommitPage(PageCommitMode.WizardCompleting);
			ExportData?.Invoke(this);
		}

		public string ValidationError => _Controller.CurrentErrorMessage;
	}
}
