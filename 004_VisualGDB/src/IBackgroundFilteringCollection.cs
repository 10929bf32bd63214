/// <summary>
/// Filter that does part of its work in the background; NodeFilterManager starts that work before
/// it applies the filters and stops it once it has read their results.
/// </summary>
public interface IBackgroundFilteringCollection
{
	void AddBackgroundFilteringRequest();
	void StopBackgroundFiltering();
}
