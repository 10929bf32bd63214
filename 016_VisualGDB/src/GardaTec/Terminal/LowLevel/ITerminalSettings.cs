using VisualGDB;
using VisualTTY.DeviceTerminal;

namespace GardaTec.Terminal.LowLevel
{
	/// <summary>
	/// What a raw terminal window is opened with (LowLevelTerminalToolControl.ModelImpl.Initialize):
	/// the connection and display settings of the device terminal, the project they belong to (null
	/// outside a project) and the sequence that resets the board (null when it has none).
	/// </summary>
	public interface ITerminalSettings
	{
		DeviceTerminalSettings Settings { get; }

		VisualGDBProjectSettings2 ProjectSettings { get; }

		string BoardResetSequence { get; }
	}
}
