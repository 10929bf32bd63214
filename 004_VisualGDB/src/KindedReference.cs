/// <summary>
/// A search result that is a reference of a known kind.
/// </summary>
public interface KindedReference : ISearchResult
{
	ReferenceKindInfo ReferenceKind { get; }
}
