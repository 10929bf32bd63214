using ZalmeZa.Commands;

/// <summary>
/// A line of output of a CMake run (isError for its error stream); action is the command that
/// the line announces, when the line starts a command.
/// </summary>
public delegate void CMakeOutputHandler(string line, bool isError, CommandLineAction action);
