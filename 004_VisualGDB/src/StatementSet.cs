using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

/// <summary>
/// The statements that a statement rule found for one target, and the properties that read and
/// edit their values: the list of values ('' and the subformat's '@name'), each keyword group's
/// list (by the keyword), each single value (by its subformat name) and the target's name in them
/// ('target'). Every property is a Reference to the set, so the edit manager can reach the
/// statements behind a property (to delete a target's declaration or rename it).
/// </summary>
public class StatementSet : VariableModel.IVariableSource
{
	public readonly StatementDefinition Definition;
	readonly IStatementFactory<CMakeStatement, BuildRequest> _Factory;
	readonly IRewriteLogger _Logger;
	readonly string[] _Prefix;
	readonly List<CMakeStatement> _Statements;
	readonly Dictionary<string, Reference> _Properties = new Dictionary<string, Reference>();
	readonly ListProperty _Values;

	public StatementSet(StatementDefinition definition, IStatementFactory<CMakeStatement, BuildRequest> factory, IRewriteLogger logger, string[] prefix, List<CMakeStatement> statements)
	{
		Definition = definition;
		_Factory = factory;
		_Logger = logger;
		_Prefix = prefix;
		_Statements = statements;

		_Values = new ListProperty(this, null);
		_Properties[""] = _Values;
		if (definition.Contents.SlaveList != null)
			_Properties[definition.Contents.SlaveList] = _Values;
		for (int i = 0; i < definition.Contents.Items.Length; i++)
		{
			var item = definition.Contents.Items[i];
			_Properties[item.Name] = item.Selector == null ? new ItemProperty(this, i) : new ChoiceProperty(this, i);
		}
		foreach (var group in definition.Contents.Groups.EnsureNotNull())
			_Properties[group.Name] = new ListProperty(this, group.Name);
		if (definition.NameArgumentIndex >= 0)
			_Properties["target"] = new NameProperty(this);
	}

	public StatementHandle[] Statements => LiveStatements.Select(s => new StatementHandle(s, Definition.NameArgumentIndex)).ToArray();

	IEnumerable<CMakeStatement> LiveStatements => _Statements.Where(s => !s.IsDeleted);

	public IEnumerable<ComponentReference> Modules => LiveStatements.Cast<ComponentReference>().ToArray();

	public IEnumerable<KeyValuePair<string, VariableModel.IPropertyContainer>> Registers => _Properties.Select(kv => new KeyValuePair<string, VariableModel.IPropertyContainer>(kv.Key, kv.Value)).ToArray();

	public VariableModel.IPropertyContainer GetVariables(string name, bool create = true)
	{
		if (_Properties.TryGetValue(name ?? "", out var property))
			return property;
		if (create)
			throw new Exception(Definition.Name + " has no property called " + name);
		return null;
	}

	int TailStart => _Prefix.Length + Definition.Contents.Items.Length;

	bool IsGroupKeyword(string text) => Definition.Contents.Groups?.Any(g => g.Name == text) == true;

	/// <summary>
	/// The indices of a statement's values in a keyword group (null: the values before any group
	/// keyword).
	/// </summary>
	List<int> GetValueIndices(CMakeStatement statement, string group)
	{
		var result = new List<int>();
		string current = null;
		for (int i = TailStart; i < statement.Arguments.Count; i++)
		{
			string text = statement.Arguments[i].Text;
			if (IsGroupKeyword(text))
				current = text;
			else if (current == group)
				result.Add(i);
		}
		return result;
	}

	/// <summary>
	/// Where a value goes at the start or the end of a group of a statement; a group that the
	/// statement lacks gets its keyword at the end.
	/// </summary>
	int GetInsertionIndex(CMakeStatement statement, string group, bool atEnd)
	{
		int start = Math.Min(TailStart, statement.Arguments.Count);
		if (group != null)
		{
			int keyword = -1;
			for (int i = start; i < statement.Arguments.Count; i++)
				if (statement.Arguments[i].Text == group)
				{
					keyword = i;
					break;
				}
			if (keyword == -1)
			{
				statement.Arguments.Insert(statement.Arguments.Count, group);
				return statement.Arguments.Count;
			}
			start = keyword + 1;
		}

		if (!atEnd)
			return start;
		int end = start;
		while (end < statement.Arguments.Count && !IsGroupKeyword(statement.Arguments[end].Text))
			end++;
		return end;
	}

	/// <summary>
	/// Makes the rule's statement for the target, where the rule inserts them, with the single
	/// values given (the others get their first choice), and the group and value if any.
	/// </summary>
	CMakeStatement CreateStatement(Dictionary<int, string> items, string group, string value)
	{
		if (_Prefix.Any(p => p == null))
			throw new Exception("Cannot create a " + Definition.FormatType + " statement outside a file's properties");

		var arguments = new List<string>(_Prefix);
		var subformat = Definition.Contents.Items;
		for (int i = 0; i < subformat.Length; i++)
			arguments.Add(items?.GetOrDefault(i) ?? (subformat[i].Selector?.FirstOrDefault().Name ?? ""));
		if (group != null)
			arguments.Add(group);
		if (value != null)
			arguments.Add(value);

		CMakeStatement statement = Definition.Inserter.Insert(_Factory, _Logger, new BuildRequest(Definition.FormatType, arguments.ToArray()));
		_Statements.Add(statement);
		return statement;
	}

	/// <summary>
	/// Any property of the set.
	/// </summary>
	public abstract class Reference : VariableModel.IPropertyContainer
	{
		public readonly StatementSet Set;

		protected Reference(StatementSet set)
		{
			Set = set;
		}
	}

	/// <summary>
	/// The values of one group of all the statements of the set, in the order of the statements.
	/// Adding a value puts it next to the given one, else at the end of the last statement (the
	/// start of the first one for Before); removing the last value of a statement deletes it when
	/// the rule says so.
	/// </summary>
	public class ListProperty : Reference, VariableModel.IRegistry
	{
		readonly string _Group;

		public ListProperty(StatementSet set, string group)
			: base(set)
		{
			_Group = group;
		}

		public IEnumerable<VariableModel.INamed> Entries => Set.LiveStatements.SelectMany(s => Set.GetValueIndices(s, _Group).Select(i => new ValueEntry(this, s, s.Arguments[i]))).ToArray();

		public string[] Keys => null;

		public VariableModel.INamed Find(VariableModel.INamed item, InsertPosition position, string name)
		{
			CMakeStatement statement;
			int index;
			if (item is ValueEntry previous && previous.List == this && previous.Index >= 0)
			{
				statement = previous.Statement;
				index = previous.Index + (position == InsertPosition.After ? 1 : 0);
			}
			else
			{
				statement = position == InsertPosition.After ? Set.LiveStatements.LastOrDefault() : Set.LiveStatements.FirstOrDefault();
				if (statement == null)
				{
					statement = Set.CreateStatement(null, _Group, name);
					return new ValueEntry(this, statement, statement.Arguments[statement.Arguments.Count - 1]);
				}
				index = Set.GetInsertionIndex(statement, _Group, position == InsertPosition.After);
			}

			statement.Arguments.Insert(index, name);
			statement.SetValue(null);
			return new ValueEntry(this, statement, statement.Arguments[index]);
		}

		/// <summary>
		/// Removes the value (the name is the interface's); false when it is not one of this list.
		/// </summary>
		public bool Contains(VariableModel.INamed item)
		{
			if (!(item is ValueEntry entry) || entry.List != this)
				return false;
			int index = entry.Index;
			if (index < 0)
				return false;

			CMakeStatement statement = entry.Statement;
			statement.Arguments.RemoveAt(index);
			if (_Group != null && Set.GetValueIndices(statement, _Group).Count == 0)
			{
				for (int i = Set.TailStart; i < statement.Arguments.Count; i++)
					if (statement.Arguments[i].Text == _Group)
					{
						statement.Arguments.RemoveAt(i);
						break;
					}
			}

			bool empty = true;
			for (int i = Set.TailStart; i < statement.Arguments.Count; i++)
				if (!Set.IsGroupKeyword(statement.Arguments[i].Text))
					empty = false;

			if (empty && Set.Definition.Contents.DeleteOnEmpty)
				statement.Delete();
			else
				statement.SetValue(null);
			return true;
		}

		/// <summary>
		/// Makes the list hold the given values: values no longer listed are removed where they
		/// stand, the new ones added at the end.
		/// </summary>
		public void Load(string[] keys)
		{
			var added = new List<string>(keys.EnsureNotNull());
			foreach (var entry in Entries.ToArray())
			{
				if (!added.Remove(entry.Label2))
					Contains(entry);
			}
			foreach (var value in added)
				Find(null, InsertPosition.After, value);
		}
	}

	/// <summary>
	/// One value of a statement; renaming it writes the statement back.
	/// </summary>
	public class ValueEntry : VariableModel.INamed
	{
		public readonly ListProperty List;
		public readonly CMakeStatement Statement;
		CMakeArgument _Argument;

		public ValueEntry(ListProperty list, CMakeStatement statement, CMakeArgument argument)
		{
			List = list;
			Statement = statement;
			_Argument = argument;
		}

		/// <summary>
		/// Where the value stands in its statement now; -1 once it was removed.
		/// </summary>
		public int Index => Statement.Arguments.IndexOf(a => ReferenceEquals(a, _Argument)) ?? -1;

		public string Label2
		{
			get => _Argument.Text;
			set
			{
				int index = Index;
				if (index < 0)
					throw new Exception(_Argument.Text + " is no longer in " + Statement);
				_Argument = new CMakeArgument.CMakeArgumentValue(value, true);
				Statement.Arguments[index] = _Argument;
				Statement.SetValue(null);
			}
		}

		public override bool Equals(object obj) => obj is ValueEntry other && other.List == List && ReferenceEquals(other._Argument, _Argument);

		public override int GetHashCode() => _Argument.GetHashCode();

		public override string ToString() => _Argument.Text;
	}

	/// <summary>
	/// A single value of the statements ('%name' of the subformat): read from the first statement,
	/// written to all of them (a new statement is made when there is none).
	/// </summary>
	public class ItemProperty : Reference, VariableModel.IDisplayable
	{
		protected readonly int Item;

		public ItemProperty(StatementSet set, int item)
			: base(set)
		{
			Item = item;
		}

		int ArgumentIndex => Set._Prefix.Length + Item;

		public string Title
		{
			get
			{
				var statement = Set.LiveStatements.FirstOrDefault(s => s.Arguments.Count > ArgumentIndex);
				return statement?.Arguments[ArgumentIndex].Text;
			}
			set
			{
				var statements = Set.LiveStatements.Where(s => s.Arguments.Count > ArgumentIndex).ToArray();
				if (statements.Length == 0)
				{
					Set.CreateStatement(new Dictionary<int, string> { { Item, value } }, null, null);
					return;
				}
				foreach (var statement in statements)
				{
					statement.Arguments[ArgumentIndex] = new CMakeArgument.CMakeArgumentValue(value, true);
					statement.SetValue(null);
				}
			}
		}

		public string Summary => Title;
	}

	/// <summary>
	/// A single value with fixed choices ('%name=ON[Yes]|OFF[No]').
	/// </summary>
	public class ChoiceProperty : ItemProperty, VariableModel.IDescribed
	{
		public ChoiceProperty(StatementSet set, int item)
			: base(set, item)
		{
		}

		public string Description
		{
			get => Title;
			set => Title = value;
		}

		public VariableModel.VariableSpec[] Children => Set.Definition.Contents.Items[Item].Selector;

		public VariableModel.VariableSpec Parent => default(VariableModel.VariableSpec);

		public bool IsExpandable => false;
	}

	/// <summary>
	/// The target's name in the statements ('%target'); renaming writes it into each of them.
	/// </summary>
	public class NameProperty : Reference, VariableModel.IDisplayable
	{
		public NameProperty(StatementSet set)
			: base(set)
		{
		}

		public string Title
		{
			get => Set.Statements.Select(s => s.GetNameArgument()).FirstOrDefault(a => a != null)?.Text;
			set
			{
				foreach (var handle in Set.Statements)
				{
					var argument = handle.GetNameArgument();
					if (argument != null)
						argument.Text = value;
				}
			}
		}

		public string Summary => Title;
	}
}
