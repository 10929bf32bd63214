namespace VisualGDB.Wizard.Common
{
	/// <summary>
	/// The data that every new-project wizard collects.
	/// </summary>
	public class CommonWizardState
	{
		/// <summary>
		/// The directory of the new project file
		/// </summary>
		public string VSProjectDirectory;
	}
}
