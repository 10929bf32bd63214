namespace VisualGDB.Wizard.Portable.Embedded
{
	/// <summary>
	/// What a wizard with a project type page (PortableProjectTypePage) remembers between runs:
	/// the last project type, language standard, output formats and test framework chosen there.
	/// </summary>
	public class ToolchainAwareWizardPreferences
	{
		public VisualGDB.Wizard.Portable.CMake.GUI.ProjectTypeKind.NewProjectType ProjectType;

		/// <summary>
		/// The name of the language standard (CLanguageStandard.Name); null for the toolchain's
		/// default.
		/// </summary>
		public string LanguageStandard;

		public bool GenerateBin = true;
		public bool GenerateHex;

		/// <summary>
		/// The ID of the test framework of the last unit test project.
		/// </summary>
		public string TestFrameworkID;
	}
}
