/*
 * Event data that pairs a source file with its parse result; the constructor sets both readonly
 * fields once, so handlers can only read them.
 */
using System;
using System.Collections.Generic;
using ZalmeZa;
using ZalmeZa.ER;
using GalleRio;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Internals;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using ZalmeZa.Forms;
using ZalmeZa.UI;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa.BuildTasks;

public class SourceChangedEventArgs : EventArgs
{
	public readonly ISourceFile Source;
	public readonly IParseResult Result;

	/// <summary>
	/// The location argument is stored as Result, not as a position.
	/// </summary>
	public SourceChangedEventArgs(ISourceFile file, IParseResult location)
	{
		Source = file;
		Result = location;
	}
}
