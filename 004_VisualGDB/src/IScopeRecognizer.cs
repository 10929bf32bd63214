/// <summary>
/// Recognizes the line that opens a scope of the build log.
/// </summary>
public interface IScopeRecognizer
{
	int Priority { get; }

	/// <summary>
	/// Null when the line opens no scope.
	/// </summary>
	IBuildLogSource CreateScopeState(string line, ref NamedText pathPrefix);
}
