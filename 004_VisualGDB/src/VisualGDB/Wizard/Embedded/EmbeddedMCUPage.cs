using System.IO;
using BSPEngine;
using VisualGDB.Backend;
using VisualGDB.Wizard.Portable.Embedded;
using VisualGDB.Wizard.Windows;
using VisualGDB.WPF.Wizards.Embedded;

namespace VisualGDB.Wizard.Embedded
{
	/// <summary>
	/// The device page of the classic embedded wizard: the WPF device selection page
	/// (EmbeddedMCUSelectionPage: the toolchain and the device, tested together when the page is
	/// left) as a classic wizard page.
	/// </summary>
	public class EmbeddedMCUPage : WPFWizardPageAdapter
	{
		readonly EmbeddedMCUSelectionPage.ControllerImpl _Controller;

		public EmbeddedMCUPage()
			: this(new EmbeddedMCUSelectionPage(null).Controller)
		{
		}

		EmbeddedMCUPage(EmbeddedMCUSelectionPage.ControllerImpl controller)
			: base(controller)
		{
			_Controller = controller;
		}

		/// <summary>
		/// Sets the page up for the project that the type page chose: a template's toolchain and
		/// device, the devices an imported project supports, the language standard's flags and the
		/// build system the toolchain is tested for.
		/// </summary>
		public void Configure(EmbeddedUserProjectTemplate template, bool useMSBuild, CLanguageStandard languageStandard, ImportedExternalProject importedProject, string projectDirectory)
		{
			var subsystem = useMSBuild ? NewEmbeddedProjectSubsystem.MSBuild : NewEmbeddedProjectSubsystem.Make;
			_Controller.InitializeFromTemplate(template, subsystem, languageStandard, importedProject, projectDirectory, Path.GetFileName(projectDirectory), new WizardDeviceHistory(), false);
		}

		/// <summary>
		/// The toolchain, device and flags as the rest of the wizard takes them.
		/// </summary>
		public EmbeddedMCUSettings Settings => _Controller.MCUSettings;
	}
}
