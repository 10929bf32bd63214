/// <summary>
/// Base of the project tree nodes that tell the tree when one of their shown properties changes
/// (each node raises its own PropertyChanged with the property's name).
/// </summary>
public abstract class BindableBase
{
}
