using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The structured properties of one target, made from its property definitions: each definition
/// became a property that reads and edits the build-script statements it stands for. Properties
/// are found by their syntax name ("cc.defines"); the pages list them by group.
/// </summary>
public class PropertySet
{
	/// <summary>
	/// The properties of one definition group, in the order the rules list them.
	/// </summary>
	public class Group
	{
		public readonly string Name;
		public readonly VariableModel.ParsedValue[] Values;

		public Group(string name, VariableModel.ParsedValue[] values)
		{
			Name = name;
			Values = values;
		}
	}

	readonly Group[] _Groups;
	readonly Dictionary<string, VariableModel.IPropertyContainer> _Properties;
	readonly VariableModel.IVariableSource[] _Sources;
	bool _Released;

	/// <summary>
	/// The errors met while the properties were made (a definition that failed is left out).
	/// </summary>
	public readonly ParserSetting[] ParserSettings;

	public PropertySet(Group[] groups, Dictionary<string, VariableModel.IPropertyContainer> properties, VariableModel.IVariableSource[] sources, ParserSetting[] errors)
	{
		_Groups = groups;
		_Properties = properties;
		_Sources = sources;
		ParserSettings = errors;
	}

	public Group FindGroup(string name) => _Groups.FirstOrDefault(g => g.Name == name);

	public VariableModel.IPropertyContainer FindProperty(string name, bool mustExist)
	{
		if (_Properties.TryGetValue(name, out var property))
			return property;
		if (mustExist)
			throw new Exception("Unknown property: " + name);
		return null;
	}

	/// <summary>
	/// The files whose statements the properties edit.
	/// </summary>
	IEnumerable<IValidator> EditedFiles => _Sources.SelectMany(s => s.Modules).Select(m => m.Owner).OfType<IValidator>().Distinct();

	/// <summary>
	/// Edits made until the returned object is disposed are written to each file at once when the
	/// last open update closes.
	/// </summary>
	public IDisposable BeginUpdate() => new DisposableGroup(EditedFiles.Select(f => f.BeginBatch()).ToArray());

	public IDisposable CreateCommitScope() => BeginUpdate();

	/// <summary>
	/// A released set is made again on the next request.
	/// </summary>
	public void Release()
	{
		_Released = true;
	}

	/// <summary>
	/// False once released, or once a file that it edits was read again (its statements are then
	/// of an old generation and can no longer be edited).
	/// </summary>
	public bool IsValid() => !_Released && _Sources.SelectMany(s => s.Modules).OfType<ISourceRangeProvider>().All(s => s.IsCurrent);
}
