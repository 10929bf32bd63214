/// <summary>
/// A kind of reference to a symbol (a call, a read, a write...), as the symbol results window
/// lists and filters it.
/// </summary>
public class ReferenceKindInfo
{
	/// <summary>
	/// The name of the kind as the filter lists it ("Calls", "Reads").
	/// </summary>
	public readonly string ElementTypePluralName;
	/// <summary>
	/// The name of the kind as the result's column shows it.
	/// </summary>
	public readonly string Header;
	public readonly object Icon;

	public ReferenceKindInfo(string elementTypePluralName, string header, object icon)
	{
		ElementTypePluralName = elementTypePluralName;
		Header = header;
		Icon = icon;
	}
}
