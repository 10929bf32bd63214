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
}
