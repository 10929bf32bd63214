/*
 * Serializable record describing one linker command.
 */
using System;

[Serializable]
public struct LinkerCommand
{
	public string Label;
	public string Path;
	public ZalmeZa.Commands.CommandLineAction Action;
	public string Tool;
	public ToolKind Kind;

	/// <summary>
	/// Path is reported only for the GCCLD tool; otherwise null.
	/// </summary>
	public string OutputPath { get { return Tool == "GCCLD" ? Path : null; } }
};
