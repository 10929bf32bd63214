/// <summary>
/// A place in the program's sources as the debug information gives it: a file, and the function
/// or variable there when there is one.
/// </summary>
public struct SourceLocation3
{
	public readonly CompilationUnit.Function2 Function;
	public readonly string File;

	public SourceLocation3(CompilationUnit.Function2 function, string file)
	{
		Function = function;
		File = file;
	}

	public override string ToString()
	{
		return Function.Name == null ? File : string.Format("{0} ({1}:{2})", Function.Name, File, Function.Line);
	}
}
