using GardaTec.Terminal.LowLevel;
using VisualGDB;
using VisualTTY.DeviceTerminal;

namespace ZalmeZa.Terminal.LowLevel
{
	/// <summary>
	/// What the raw terminal window is opened with (DebugIntegration.OpenDeviceTerminal, the raw
	/// terminal of a starting session): the device terminal's settings, the project they belong to,
	/// the board's reset sequence and the project's terminal profile (null where none is given).
	/// </summary>
	public class TerminalSettingsBundle : ITerminalSettings
	{
		public DeviceTerminalSettings Settings { get; }

		public VisualGDBProjectSettings2 ProjectSettings { get; }

		public string BoardResetSequence { get; }

		public readonly TerminalProfile? Profile;

		public TerminalSettingsBundle(DeviceTerminalSettings settings, VisualGDBProjectSettings2 projectSettings, string boardResetSequence, TerminalProfile? profile)
		{
			Settings = settings;
			ProjectSettings = projectSettings;
			BoardResetSequence = boardResetSequence;
			Profile = profile;
		}
	}
}
