/// <summary>
/// A list property whose items are kept somewhere else (a Vitis app's settings): its items are
/// changed through the owner, which decides whether the change can run now; the labels it
/// offers are its default items.
/// </summary>
public abstract class ValueProviderBase : VariableModel.IArrayHolder
{
	readonly IConditionalInvoker _Owner;

	protected ValueProviderBase(IConditionalInvoker owner)
	{
		_Owner = owner;
	}

	protected abstract string[] Items { get; set; }

	public abstract string[] DefaultItems { get; }

	string[] VariableModel.IArrayHolder.Items
	{
		get => Items;
		set => _Owner.TryInvoke(this, () => Items = value);
	}

	string[] VariableModel.IArrayHolder.Labels => DefaultItems;
}
