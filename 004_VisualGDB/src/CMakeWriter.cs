/*
 * Builds CMake script text in an indented buffer. Set commands, raw lines and if/endif blocks are
 * appended in call order, and GetScript returns everything written so far.
 */
using System;
using System.Linq;
using System.Text;
using MeldeTia.Tools;

public class CMakeWriter
{
	readonly IndentedTextBuilder buffer = new IndentedTextBuilder();

	public void WriteSetCommand(string variable, string[] values)
	{
		if (DataExtensions.IsNullOrEmpty(values))
			return;

		StringBuilder sb = new StringBuilder();
		sb.Append("set(" + variable);
		foreach (var v in values)
		{
			sb.Append(' ');
			sb.Append(Escape(v));
		}
		sb.Append(")");

		buffer.WriteLine(sb.ToString());
	}

	public void WriteLine(string line)
	{
		buffer.WriteLine(line);
	}

	public IDisposable BeginIf(string expression)
	{
		buffer.WriteLine("if(" + expression + ")");
		var guard = buffer.Indent();
		// Disposing the returned object ends the indentation first, so endif() lines up with its
		// if(.
		return new ActionDisposable(() =>
		{
			guard.Dispose();
			buffer.WriteLine("endif()");
		});
	}

	public string GetScript()
	{
		return buffer.ToString();
	}

	static string Escape(string s)
	{
		// For example, a b becomes "a b", and an embedded " becomes \".
		if (string.IsNullOrEmpty(s) || s.Contains(' ') || s.Contains(';') || s.Contains('"'))
			return "\"" + s.Replace("\"", "\\\"") + "\"";
		return s;
	}

	public IDisposable Indent()
	{
		return buffer.Indent();
	}
}
