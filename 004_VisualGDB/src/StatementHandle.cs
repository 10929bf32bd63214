using System;

/// <summary>
/// One statement that a statement rule found, as the edit manager deletes it or renames the
/// target in it. Two handles of the same statement are equal.
/// </summary>
public class StatementHandle
{
	public readonly CMakeStatement Statement;
	readonly int _NameIndex;

	public StatementHandle(CMakeStatement statement, int nameIndex)
	{
		Statement = statement ?? throw new ArgumentNullException(nameof(statement));
		_NameIndex = nameIndex;
	}

	public void Delete()
	{
		Statement.Delete();
	}

	/// <summary>
	/// The argument that names the target; null when the rule's format has none.
	/// </summary>
	public Argument GetNameArgument()
	{
		if (_NameIndex < 0 || _NameIndex >= Statement.Arguments.Count)
			return null;
		return new Argument(Statement, _NameIndex);
	}

	public override bool Equals(object obj) => obj is StatementHandle other && ReferenceEquals(other.Statement, Statement);

	public override int GetHashCode() => Statement.GetHashCode();

	public override string ToString() => Statement.ToString();

	/// <summary>
	/// One argument of the statement; setting its text writes the statement back.
	/// </summary>
	public class Argument
	{
		readonly CMakeStatement _Statement;
		readonly int _Index;

		public Argument(CMakeStatement statement, int index)
		{
			_Statement = statement;
			_Index = index;
		}

		public string Text
		{
			get => _Statement.Arguments[_Index].Text;
			set
			{
				_Statement.Arguments[_Index] = new CMakeArgument.CMakeArgumentValue(value, true);
				_Statement.SetValue(null);
			}
		}
	}
}
