using MeldeTia;

/// <summary>
/// The regular expressions a GDB session reads its output with.
/// </summary>
public struct RegexPatterns
{
    /// <summary>
    /// Matched against the output of the "version" command, which only LLDB has; groups 1 to 3
    /// are the version numbers.
    /// </summary>
    public SerializableRegex GdbVersionRegex;
    /// <summary>
    /// Matched against the output of -gdb-version; group 2 is the version.
    /// </summary>
    public SerializableRegex LldbVersionRegex;
    public SerializableRegex LldbVersionAltRegex;
    /// <summary>
    /// Matched against console lines; group 2 names the context whose time is measured until the
    /// next console line.
    /// </summary>
    public SerializableRegex ContextCheckRegex;
    /// <summary>
    /// Matches the last line of a question that GDB waits to have answered; group 1 is the prompt.
    /// </summary>
    public SerializableRegex ConsolePrefixRegex;
    public SerializableRegex DisassemblyLine;
    public SerializableRegex regexTargetEntryPoint;
    public SerializableRegex regexTargetEntryPointAddr;
    public SerializableRegex regexTargetProcessID;
    /// <summary>
    /// Matches the header line of a function in the "di" (LLDB disassemble) output; group 1 is
    /// the function.
    /// </summary>
    public SerializableRegex FunctionHeader;
    /// <summary>
    /// Matches an instruction line of the "di" output: group 2 the address, 3 the offset, 4 the
    /// instruction text.
    /// </summary>
    public SerializableRegex InstructionLine;
    /// <summary>
    /// The folder with the .gdbworkaround files that describe how to read console commands.
    /// </summary>
    public string WorkaroundDirectory;
}
