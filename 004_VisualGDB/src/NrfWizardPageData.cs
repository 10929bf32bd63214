using VisualGDB.WPF.Wizards.Embedded;

/// <summary>
/// What the pages of the NRFConnect project wizard collect: the SDK version and its folder, the
/// board, the sample and the debug method, beside the project directory and toolchain that every
/// wizard has.
/// </summary>
public class NrfWizardPageData : WizardState
{
	public string SDKVersion;

	/// <summary>
	/// The folder of the SDK version; null when that version is not installed.
	/// </summary>
	public string SDKPath;

	public string SelectedBoard;

	public string BoardDirectory;

	/// <summary>
	/// The folder of the chosen sample.
	/// </summary>
	public string ExampleTarget;

	public SampleOption sampleOptoin;

	public DebugMethodWithAdditionalSettings DebugMethod;
}
