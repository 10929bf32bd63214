/// <summary>
/// Which error sets the AI prompt asks for (ErrorSetProvider.GetErrorSets):
/// by default the last build's errors and those of the code's own analysis,
/// with SkipBuildErrors only the latter.
/// </summary>
public struct ErrorSetQuery
{
	public bool SkipBuildErrors;
}
