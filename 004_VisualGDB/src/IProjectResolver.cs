/// <summary>
/// Contract that turns a resolve request into a copy range.
/// </summary>
public interface IProjectResolver
{
	CopyRange Resolve(ResolveRequest request);
}
