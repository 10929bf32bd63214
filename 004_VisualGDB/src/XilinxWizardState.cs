/// <summary>
/// What the Xilinx project wizard collects: the Vitis installation that the workspace is built
/// with, beside the project directory that every wizard has.
/// </summary>
public class XilinxWizardState : WizardState
{
	/// <summary>
	/// The name of the Vitis installation's folder, as VitisToolchain.LocateInstallation finds it
	/// again (XilinxVitisProjectSubsystemSettings.VitisVersionHint).
	/// </summary>
	public string VitisVersionHint;
}
