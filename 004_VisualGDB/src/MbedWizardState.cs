/// <summary>
/// What the pages of the mbed project wizard collect: the mbed OS checkout that the project
/// builds with and the target, beside the project directory and toolchain that every wizard has.
/// </summary>
public class MbedWizardState : WizardState
{
	/// <summary>
	/// A shared mbed OS checkout (MbedBuildSubsystemSettings.SharedCheckout); null: the program's
	/// own mbed-os folder.
	/// </summary>
	public string SharedCheckout;

	/// <summary>
	/// The mbed target (a name of targets.json, such as K64F).
	/// </summary>
	public string Target;
}
