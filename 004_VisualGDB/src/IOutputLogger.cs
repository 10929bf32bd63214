using ZalmeZa.Commands;

/// <summary>
/// Where the output lines of an embedded CMake project's BSP step go (BspCMakeProject's
/// OutputLogger passes them to the output window): a line with its parsed command, else a line
/// shown as a warning or an error.
/// </summary>
internal interface IOutputLogger
{
	void WriteOutput(string line, bool isWarning = false, CommandLineAction fullyParsedLine = null);
}
