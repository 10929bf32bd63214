using ZalmeZa.Commands;

/// <summary>
/// The command lines of the Debug via CMake command: the CMake that a CMake project runs for
/// its debug server (CMakeProject's configure step) is the program's own one on this computer,
/// as only that one takes --debug-server-port.
/// </summary>
public class CommandLineBuilders : ICommandLineBuilder
{
	public CommandLineAction CreateCMakeCommandLine(CommandLineAction action, bool useBundledCMake)
	{
		var result = action.Clone();
		// A CMake path the user gave is kept; a remote host runs its own cmake.
		if (useBundledCMake && !result.IsRemote && (string.IsNullOrWhiteSpace(result.Command) || result.Command.Trim() == "cmake"))
			result.Command = CcacheOptions.GetCMakePath(CcacheOptions.CMakeLocatorFlag.None, CcacheOptions.LocateMode.Prompt);
		return result;
	}
}
