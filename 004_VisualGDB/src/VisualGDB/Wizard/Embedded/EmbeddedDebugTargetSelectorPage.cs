using BSPEngine;
using VisualGDB.Backend;
using VisualGDB.WPF.Wizards.Embedded;

namespace VisualGDB.Wizard.Embedded
{
	/// <summary>
	/// The debug method page of the classic embedded wizard: the WPF debug settings page
	/// (EmbeddedDebugSettingsPage: the debug method for the device, with tracing and FLASH
	/// patching) as a classic wizard page.
	/// </summary>
	public class EmbeddedDebugTargetSelectorPage : WPFWizardPageAdapter
	{
		readonly EmbeddedDebugSettingsPage.ControllerImpl _Controller;

		public EmbeddedDebugTargetSelectorPage()
			: this(new EmbeddedDebugSettingsPage().Controller)
		{
		}

		EmbeddedDebugTargetSelectorPage(EmbeddedDebugSettingsPage.ControllerImpl controller)
			: base(controller)
		{
			_Controller = controller;
		}

		/// <summary>
		/// Lists the debug methods for the device; a template's debug settings preset the choice.
		/// </summary>
		public void Configure(LoadedBSP.ConfiguredMCU mcu, EmbeddedUserProjectTemplate template) => _Controller.ApplyState(mcu, template, null);

		public DebugMethodWithAdditionalSettings ChosenTarget => _Controller.SelectedDebugMethod;
	}
}
