/// <summary>
/// Where an instruction comes from in the sources: the function that holds it and the source
/// line it was compiled from. The default value stands for an instruction whose location is not
/// known.
/// </summary>
public struct InstructionLocation
{
	public string Function;

	public string FileName;

	/// <summary>
	/// Zero-based; -1 when the line is not known.
	/// </summary>
	public int Line;

	public InstructionLocation(string function, string fileName, int line)
	{
		Function = function;
		FileName = fileName;
		Line = line;
	}

	public override string ToString()
	{
		return FileName == null ? Function : string.Format("{0} ({1}:{2})", Function, FileName, Line + 1);
	}
}
