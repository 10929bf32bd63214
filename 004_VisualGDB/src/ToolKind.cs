/// <summary>
/// The kind of tool that a build step runs.
/// </summary>
public enum ToolKind
{
	Unknown,
	Compiler,
	Assembler,
	Linker,
	Archiver,
	Custom,
}
