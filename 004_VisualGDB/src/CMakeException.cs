using System;
using ZalmeZa.Commands;

/// <summary>
/// CMake ran but left no file-API reply (it is too old for the file API, or the reply directory
/// is missing); the output of the run and its command line go with it, so that the project can
/// show them and fall back to the CMake server.
/// </summary>
public class CMakeException : Exception
{
    public readonly bool MissingReply;
    public readonly string[] Output;
    public readonly CommandLineAction CommandLine;

    public CMakeException(bool missingReply, string[] output, CommandLineAction commandLine, string message)
        : base(message ?? "CMake did not create a file API reply. Please check that CMake 3.14 or later is used.")
    {
        MissingReply = missingReply;
        Output = output;
        CommandLine = commandLine;
    }
}
