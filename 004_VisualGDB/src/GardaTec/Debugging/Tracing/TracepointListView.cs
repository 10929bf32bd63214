using System.Windows.Controls;
using System.Windows.Forms;
using ZalmeZa.Logging;
using System.Windows;
using ZalmeZa.Debugging.Tracing;
using GardaTec.Dialogs;
using GardaTec.Debugging.ToolWindows;
using MeldeTia;
using ZalmeZa.Debugging;
using MeldeTia.Utils;

namespace GardaTec.Debugging.Tracing
{
	public enum TracepointListView
	{
		Tracepoints,
		AllEvents,
		SelectedEvents
	}
}
