/// <summary>
/// A property page target whose properties are not its own members but a list built at run time
/// (for example, the values of one property group of a target).
/// </summary>
public interface IPropertyListProvider
{
	VariableModel.ParsedValue[] Options { get; }
}
