/*
 * Three values, Tracepoints, AllEvents and SelectedEvents, numbered 0 to 2. Tracepoints is first,
 * so an unassigned field holds it.
 */
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows;
using ZalmeZa.Debugging.Tracing;
using GardaTec.Dialogs;
using GardaTec.Debugging.ToolWindows;
using MeldeTia;
using ZalmeZa.Debugging;

namespace GardaTec.Debugging.Tracing
{
	public enum TracepointListView
	{
		Tracepoints,
		AllEvents,
		SelectedEvents
	}
}
