using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;

/// <summary>
/// What the code model of an Arduino sketch keeps with the target of a library (or of the board's
/// core): the library as the code-model query reported it and the headers found in its directory.
/// </summary>
internal class FileItem
{
	public bool IsCore;
	public ArduinoCodeModel.Library Library;
	public ComponentEntry[] Files;
}
