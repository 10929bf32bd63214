/*
 * Wraps one makefile Assignment as an editable file statement, exposing its name, operator and
 * value, and reparsing or rendering its text lines.
 */
using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;
using System;
using System.IO;
using System.Linq;
using VisualGDBExtensibility;
using static Makefile;

internal class SettingNode : FileStatement<Assignment, SourceTokenProvider>
{
	public string ComponentName { get { return rawStatement.Name; } }
	public override CodeModel2.ComponentSource Metadata => null;
	protected override Assignment ParseFromLines(string[] lines, int lineNumber)
	{
		// The lines must parse so that the first one is an Assignment, and its start and end are
		// pinned to lineNumber.
		var v = new Makefile(File.FileName, lines).Lines.FirstOrDefault() as Assignment;
		if (v == null)
			throw new Exception("Failed to reparse line #" + lineNumber);
		v.StartLine = v.EndLine = lineNumber;
		return v;
	}

	public SettingNode(SourceTokenProvider container, Assignment statement, SourceRange range, CommandOptions options = null) : base(container, statement, range, options)
	{
	}

	/// <summary>
	/// A null text is written as an empty string. The statement is then marked changed.
	/// </summary>
	public ItemValue Variables { get { return new ItemValue(rawStatement.GetValue()); } set { rawStatement.SetValueText(value.Text ?? ""); MarkChanged(true); } }
	public override string Text { get { return ComponentName; } }
	public AssignmentOperator Kind { get { return rawStatement.Operator; } }

	/// <summary>
	/// Splitting on '\n' and trimming '\r' gives clean lines for both LF and CRLF output.
	/// </summary>
	protected override string[] RenderLines() => rawStatement.ToString().Split('\n').ArraySelect(a => a.TrimEnd('\r'));
}
