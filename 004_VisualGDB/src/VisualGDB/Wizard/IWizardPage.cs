using System.Windows.Forms;

namespace VisualGDB.Wizard
{
	public delegate void WizardPageEventHandler(IWizardPage page);

	/// <summary>
	/// A page of a classic (Windows Forms) wizard, ConfigurationWizardForm. LoadData is raised
	/// each time the page is entered forward, ExportData when it is left forward or the wizard
	/// finishes on it, so a page reads what the pages before it exported. A page that is not
	/// Visible is skipped.
	/// </summary>
	public interface IWizardPage
	{
		string Title { get; }
		Control PageControl { get; }
		bool Visible { get; set; }

		event WizardPageEventHandler LoadData;
		event WizardPageEventHandler ExportData;

		/// <summary>
		/// Raises LoadData.
		/// </summary>
		void OnLoadData();

		/// <summary>
		/// Raises ExportData.
		/// </summary>
		void OnExportData();

		/// <summary>
		/// Why the wizard cannot go past the page, or null.
		/// </summary>
		string ValidationError { get; }
	}
}
