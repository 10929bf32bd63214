/// <summary>
/// Marks the object a command comes from (a menu item or a running GDB command) when it is passed
/// on to the handlers.
/// </summary>
public interface ICommandSource
{
}
