/// <summary>
/// Shows a list property (IRegistry: its keys, reloaded as a whole) through the array interface
/// that the property grid's list editor works with.
/// </summary>
class ValueSourceAdapter : VariableModel.IArrayHolder
{
	readonly VariableModel.IRegistry _Source;

	public ValueSourceAdapter(VariableModel.IRegistry source)
	{
		_Source = source;
	}

	public string[] Items
	{
		get => _Source.Keys;
		set => _Source.Load(value);
	}

	/// <summary>
	/// A list property has no default list, so no value is shown as the default.
	/// </summary>
	public string[] Labels => null;

	/// <summary>
	/// The wrapped property when it can edit its own list, otherwise null.
	/// </summary>
	public VariableModel.IProcessor GetListEditable() => _Source as VariableModel.IProcessor;
}
