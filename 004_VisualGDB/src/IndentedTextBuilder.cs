using System;
using System.Text;

/// <summary>
/// Builds multi-line text in which each line is indented by the number of Indent() scopes open
/// when it is written. Disposing the object that Indent() returns closes its scope.
/// </summary>
public class IndentedTextBuilder
{
	readonly StringBuilder _Text = new StringBuilder();
	readonly string _IndentUnit;
	int _Level;

	public IndentedTextBuilder(string indentUnit = "  ")
	{
		_IndentUnit = indentUnit;
	}

	public void WriteLine(string line)
	{
		for (int i = 0; i < _Level; i++)
			_Text.Append(_IndentUnit);
		_Text.Append(line);
		_Text.Append(Environment.NewLine);
	}

	public IDisposable Indent()
	{
		_Level++;
		return new IndentScope(this);
	}

	class IndentScope : IDisposable
	{
		IndentedTextBuilder _Owner;

		public IndentScope(IndentedTextBuilder owner)
		{
			_Owner = owner;
		}

		public void Dispose()
		{
			if (_Owner != null)
				_Owner._Level--;
			_Owner = null;
		}
	}

	public override string ToString()
	{
		return _Text.ToString();
	}
}
