using Dravidor.PropertyEngine;

/// <summary>
/// The property definitions read from a rule file: the groups, the errors found in the rules and
/// the sources they came from.
/// </summary>
public class PropertyDescriptorSet
{
	public readonly TargetBacktraceEntry Location;
	public readonly PropertyGroupDefinition[] Groups;
	public readonly ParserSetting[] Errors;
	public readonly InputSource[] Sources;

	public PropertyDescriptorSet(TargetBacktraceEntry location, PropertyGroupDefinition[] groups, ParserSetting[] errors, InputSource[] sources)
	{
		Location = location;
		Groups = groups ?? new PropertyGroupDefinition[0];
		Errors = errors ?? new ParserSetting[0];
		Sources = sources ?? new InputSource[0];
	}

	/// <summary>
	/// Rules with errors are read again on the next request, so a mended rule file is picked up.
	/// </summary>
	public bool IsValid => Errors.Length == 0;
}
