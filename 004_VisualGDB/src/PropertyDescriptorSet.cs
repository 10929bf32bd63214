using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.PropertyEngine;
using MeldeTia.Tools;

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

	/// <summary>
	/// The sources that a result made from these definitions rests on.
	/// </summary>
	public InputSource[] Dependencies => Sources;

	/// <summary>
	/// Makes the properties of one target (or of one of its files, named by argument): a
	/// definition that names a statement rule ("Label(values)") gets its property from that rule;
	/// a definition whose value is "@name" is the property made under that name (or a part of it,
	/// "@name.part"). A definition that fails is reported in the set's ParserSettings and left out.
	/// </summary>
	public PropertySet CreateProperties<_Statement, _NewStatementArgs>(IRewriteLogger logger, IStatementFactory<_Statement, _NewStatementArgs> factory, string argument, StatementRouter<_Statement, _NewStatementArgs> router, BuildLog2 log) where _Statement : ComponentReference
	{
		var errors = new List<ParserSetting>();
		var properties = new Dictionary<string, VariableModel.IPropertyContainer>();
		var sources = new Dictionary<string, VariableModel.IVariableSource>();

		foreach (var option in Groups.SelectMany(g => g.Definitions).OfType<CommandOption.MultiValueOption>())
		{
			try
			{
				var source = router.Execute(option, factory, logger, log, argument);
				sources[option.Syntax] = source;
				properties[option.Syntax] = source.GetVariables("", true);
			}
			catch (ParserSetting ex)
			{
				errors.Add(ex);
			}
			catch (Exception ex)
			{
				errors.Add(new ParserSetting(ex.Message, option.Origin));
			}
		}

		foreach (var option in Groups.SelectMany(g => g.Definitions).Where(d => !(d is CommandOption.MultiValueOption)))
		{
			string value = (option as CommandOption.ClassReference)?.Value ?? (option as CommandOption.FilePathOption)?.Path;
			if (value == null || option.IsLiteral)
			{
				errors.Add(new ParserSetting("No statement rule for " + option.Syntax, option.Origin));
				continue;
			}

			var property = FindReferencedProperty(value.Substring(1), properties, sources);
			if (property == null)
				errors.Add(new ParserSetting("Unknown property: " + value, option.Origin));
			else
				properties[option.Syntax] = property;
		}

		var groups = Groups.ArraySelect(g => new PropertySet.Group(g.Name, g.Definitions
			.Where(d => !d.IsHidden && properties.ContainsKey(d.Syntax))
			.Select(d => new VariableModel.ParsedValue { Owner = properties[d.Syntax], Name = d.Name, Text = d.Help, Separator = d.Separator, Detail = d.Syntax })
			.ToArray()));

		return new PropertySet(groups, properties, sources.Values.ToArray(), errors.ToArray());
	}

	static VariableModel.IPropertyContainer FindReferencedProperty(string name, Dictionary<string, VariableModel.IPropertyContainer> properties, Dictionary<string, VariableModel.IVariableSource> sources)
	{
		if (properties.TryGetValue(name, out var property))
			return property;

		// "rule.part": the longest rule name that prefixes the reference gives the part.
		foreach (var source in sources.OrderByDescending(s => s.Key.Length))
			if (name.StartsWith(source.Key + "."))
				return source.Value.GetVariables(name.Substring(source.Key.Length + 1), false);
		return null;
	}
}
