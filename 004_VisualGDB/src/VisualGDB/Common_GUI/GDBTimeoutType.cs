/*
 * Categories for choosing a GDB timeout, such as normal or disassembly commands.
 */
using System.Windows.Forms;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDBExtensibility;

namespace VisualGDB.Common_GUI
{
	public enum GDBTimeoutType
	{
		NormalCommand,
		DisassemblyCommand,
		BreakIn,
		SourceFilesCommand,
	}
}
