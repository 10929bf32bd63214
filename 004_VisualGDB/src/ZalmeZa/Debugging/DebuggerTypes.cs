/*
 * Declares the debugger's enums: breakpoint pass-count modes, session start modes, breakpoint and
 * tracepoint display states, combinable line execution flags, and expression preview icons. Apart
 * from the flags enum, every enum numbers its values from 0. The first value, None or Unknown, is
 * therefore what an unset field holds.
 */
using Microsoft.Win32;
using EnvDTE80;
using MeldeTia.Settings;
using System;
using System.Windows.Forms;
using System.Windows;
using System.Windows.Controls;
using ZalmeZa.Commands;
using ZalmeZa.Building;
using EnvDTE90;
using ZalmeZa.Debugging.Tracing;
using System.Diagnostics;
using MeldeTia;
using System.Xml.Serialization;

namespace ZalmeZa.Debugging
{
	/// <summary>
	/// None is 0, so a default-initialized pass-count mode field holds None.
	/// </summary>
	public enum BreakpointPassCountModeType
	{
		None,
		EqualTo,
		GreaterOrEqual,
		Mod,
	}

	public enum DebugSessionStartMode
	{
		Unknown,
		StartWithNoEntryStop,
		StepInto,
		StepIntoEntry,
		Attach,
	}

	public enum ObservableBreakpointState
	{
		None,
		Enabled,
		Disabled,
		Pending,
		Failed,
		PeekEnabled,
		PeekDisabled,
	}

	public enum ObservableTracepointState
	{
		None,
		Enabled,
		Disabled,
	}
	/// <summary>
	/// Each value is a distinct power of two, so a line can carry several states at once; for
	/// example Current | OtherThread is 1 + 8 = 9.
	/// </summary>
	[Flags]
	public enum ObservableLineExecutionState
	{
		None = 0,
		Current = 1,
		SelectedParent = 2,
		InactiveThisThread = 4,
		OtherThread = 8,
		OtherThreadParent = 16,
		StickyAttachment = 32,
		Replayed = 64,
		TemporaryStop = 128
	}

	[MeldeTia.Settings.IconEnum("Debugger/Expressions/Previews", 0)]
	public enum DebugExpressionPreviewIcon
	{
		None,
		Generic,
		Graph,
	}
}
