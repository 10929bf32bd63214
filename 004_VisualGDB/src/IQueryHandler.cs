/// <summary>
/// Generic contract that produces a TResult from a set of BuildOptions.
/// </summary>
public interface IQueryHandler<TResult>
{
	TResult Query(BuildOptions options);
}
