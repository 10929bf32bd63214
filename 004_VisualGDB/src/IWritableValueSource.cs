/// <summary>
/// Extends IValueSource, for reference-type values only, with Fetch, Reset and Refresh operations.
/// </summary>
public interface IWritableValueSource<TValue> : IValueSource<TValue> where TValue : class
{
	TValue Fetch();
	void Reset();
	void Refresh();
}
