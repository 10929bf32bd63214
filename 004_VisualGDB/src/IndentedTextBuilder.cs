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
	bool _LineOpen;

	public IndentedTextBuilder(string indentUnit = "  ")
	{
		_IndentUnit = indentUnit;
	}

	public void WriteLine(string line)
	{
		CloseLine();
		for (int i = 0; i < _Level; i++)
			_Text.Append(_IndentUnit);
		_Text.Append(line);
		_Text.Append(Environment.NewLine);
	}

	/// <summary>
	/// Adds text to the line being written, starting an indented line if none is open.
	/// </summary>
	public void Append(string text)
	{
		if (!_LineOpen)
		{
			for (int i = 0; i < _Level; i++)
				_Text.Append(_IndentUnit);
			_LineOpen = true;
		}
		_Text.Append(text);
	}

	/// <summary>
	/// Ends the line being written (if any) and starts a new indented line with the text.
	/// </summary>
	public void NewLine(string text)
	{
		CloseLine();
		Append(text);
	}

	void CloseLine()
	{
		if (_LineOpen)
			_Text.Append(Environment.NewLine);
		_LineOpen = false;
	}

	public string[] GetLines()
	{
		return ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.None);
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
