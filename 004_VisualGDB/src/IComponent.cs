/// <summary>
/// A set of tools for the model that work on a context of type TContext: each of its methods
/// that ToolRegistry collects becomes a tool (the context as first parameter, the tool's
/// arguments after it).
/// </summary>
public interface IComponent<TContext>
{
}
