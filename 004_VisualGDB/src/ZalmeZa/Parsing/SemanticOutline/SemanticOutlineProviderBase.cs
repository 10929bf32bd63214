namespace ZalmeZa.Parsing.SemanticOutline
{
	/// <summary>
	/// What the IDE's AI host gives for one file when asked for its code context
	/// (CppBuildErrorTracker.CreateCodeContext): a source of the file's semantic outline.
	/// </summary>
	public abstract class SemanticOutlineProviderBase
	{
	}
}
