using BSPEngine;

/// <summary>
/// What the pages of the Arduino project wizard collect: the board the sketch is built for, beside
/// the project directory that every wizard has.
/// </summary>
public class ArduinoWizardState : WizardState
{
	/// <summary>
	/// The board's fully qualified name (packager:architecture:board).
	/// </summary>
	public string BoardID;

	public string BoardName;

	/// <summary>
	/// The board's menu options at their defaults.
	/// </summary>
	public PropertyDictionary BoardProperties;
}
