using VisualGDB.Integration.RaspberryPi.Tools;

/// <summary>
/// What the pages of the Raspberry Pi Pico project wizard collect: the Pico SDK and its folder,
/// the board and its platform, and the example the project starts from, beside the project
/// directory and toolchain that every wizard has.
/// </summary>
public class RaspberryPiPicoWizardState : WizardState
{
	public PicoSDKReference SDK;

	/// <summary>
	/// The folder of the SDK checkout (PICO_SDK_PATH of the build).
	/// </summary>
	public string SDKDirectory;

	/// <summary>
	/// The board as PICO_BOARD names it (the name of its header in the SDK's boards folder).
	/// </summary>
	public string Board;

	/// <summary>
	/// The platform the board is built for when it is not the board's default (ToolchainBase.RiscVBoardId
	/// for the RISC-V cores of an RP2350); null otherwise.
	/// </summary>
	public string PicoPlatform;

	/// <summary>
	/// The folder of the chosen example; null: the project is imported.
	/// </summary>
	public string ExampleDirectory;
}
