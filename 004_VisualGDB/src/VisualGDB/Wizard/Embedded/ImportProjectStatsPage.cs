using VisualGDB.Wizard.Linux;
using VisualGDB.WPF.Wizards.Common;

namespace VisualGDB.Wizard.Embedded
{
	/// <summary>
	/// The page of the classic embedded wizard that asks where the imported sources are and how
	/// they come into the project: the WPF source import page (LocalSourceImportPage) as a classic
	/// wizard page.
	/// </summary>
	public class ImportProjectStatsPage : WPFWizardPageAdapter
	{
		readonly LocalSourceImportPage.ControllerImpl _Controller;

		public ImportProjectStatsPage()
			: this(new LocalSourceImportPage().Controller)
		{
		}

		ImportProjectStatsPage(LocalSourceImportPage.ControllerImpl controller)
			: base(controller)
		{
			_Controller = controller;
		}

		public SourceImportMode SourceMode => _Controller.SourceLinkMode;

		/// <summary>
		/// The directory the sources are imported from.
		/// </summary>
		public string ImportCodeFrom => _Controller.SourceRootDirectory;
	}
}
