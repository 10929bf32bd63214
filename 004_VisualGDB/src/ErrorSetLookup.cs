using ZalmeZa.Parsing.SemanticOutline;

/// <summary>
/// The errors of the error set that the prompt selected (an IOutlineNode of the error set
/// provider: the last build's errors, the background scan), as an AI step attaches them
/// (ErrorSetContext).
/// </summary>
public static class ErrorSetLookup
{
	/// <summary>
	/// The set's entries, read once (a set may compute them when asked); none without a set.
	/// </summary>
	public static ActionableReference[] Get(IOutlineNode errorSet)
	{
		return errorSet?.ActionableReferences ?? new ActionableReference[0];
	}
}
