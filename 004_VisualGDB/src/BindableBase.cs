/// <summary>
/// Base of the project tree nodes that tell the tree when one of their shown properties changes
/// (each node raises its own PropertyChanged with the property's name).
/// </summary>
public abstract class BindableBase
{
	public event PropertyChangedHandler PropertyChanged;

	protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, propertyName);

	private bool _IsBold;

	/// <summary>
	/// A bold node is shown in bold and expanded by the IDE's project hierarchy.
	/// </summary>
	public bool IsBold
	{
		get => _IsBold;
		set
		{
			if (value == _IsBold)
			{
				return;
			}

			_IsBold = value;
			OnPropertyChanged(nameof(IsBold));
		}
	}

	/// <summary>
	/// Whether the project hierarchy shows the node expanded when it first appears.
	/// </summary>
	public virtual bool IsExpandedByDefault() => false;

	/// <summary>
	/// A node that handles a double click or Enter itself keeps the project hierarchy from opening
	/// its document.
	/// </summary>
	public virtual bool HandlesActivation() => false;
}
