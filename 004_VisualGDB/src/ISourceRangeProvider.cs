using ZalmeZa.Editor.Coordinates;

/// <summary>
/// Supplies a source range that can be reset, validated and then applied.
/// </summary>
public interface ISourceRangeProvider : ComponentReference
{
	SourceRange Range { get; }
	void Reset();
	void Validate();
	void Apply();
	/// <summary>
	/// False once the file was read again after the statement was made.
	/// </summary>
	bool IsCurrent { get; }
}
