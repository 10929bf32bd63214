/// <summary>
/// A search whose results the symbol results window presents (ICppProjectServiceHost.DisplayReferenceSearchOperation).
/// </summary>
public interface ISearchProvider
{
	string Name { get; }
}
