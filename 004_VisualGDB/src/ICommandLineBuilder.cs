using ZalmeZa.Commands;

/// <summary>
/// Makes the command lines that the package runs for the user's own tool settings.
/// </summary>
public interface ICommandLineBuilder
{
	/// <summary>
	/// The CMake run of action, as a copy that the caller may extend (action itself stays as
	/// saved); with useBundledCMake, a plain "cmake" on this computer is the program's own CMake.
	/// </summary>
	CommandLineAction CreateCMakeCommandLine(CommandLineAction action, bool useBundledCMake);
}
