using ZalmeZa.Commands;

namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// Starts GDB with a command line of the user's own, and starts the target the given way.
	/// </summary>
	public class GDBLaunchParametersCustom : GDBLaunchParameters
	{
		public CommandLineAction GDBCommandLine;
		public SessionStartMode StartMode;

		public static GDBLaunchParametersCustom FromCommandLineAction(CommandLineAction action, SessionStartMode startMode)
		{
			return new GDBLaunchParametersCustom
			{
				GDBCommandLine = action,
				GDBExe = action?.Command,
				GDBEnvironment = action?.Environment,
				RemoteHostOverride = action?.RemoteHost,
				StartMode = startMode,
			};
		}
	}
}
