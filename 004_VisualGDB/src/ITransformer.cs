/// <summary>
/// Command handler that takes a command source, a context object and input handlers, and returns
/// output handlers through an out array.
/// </summary>
public interface ITransformer : ICommandHandler
{
	void Transform(ICommandSource args, object context, ICommandHandler[] inputs, out ICommandHandler[] outputs);
}
