using System.Linq;

/// <summary>
/// One group of property definitions read from a rule file (e.g. "Compiler\Preprocessor"); the
/// group with a null name holds internal properties that no page shows.
/// </summary>
public class PropertyGroupDefinition
{
	public readonly string Name;
	public readonly CommandOption[] Definitions;

	public PropertyGroupDefinition(string name, CommandOption[] definitions)
	{
		Name = name;
		Definitions = definitions ?? new CommandOption[0];
	}

	/// <summary>
	/// A group whose every property is hidden is not shown as a page.
	/// </summary>
	public bool IsVisible => Definitions.Any(d => !d.IsHidden);

	public override string ToString() => Name;
}
