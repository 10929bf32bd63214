/// <summary>
/// Read-only access to a ComponentContext, typed by a context parameter.
/// </summary>
public interface IContextSource<TContext>
{
	ComponentContext Source { get; }
}
