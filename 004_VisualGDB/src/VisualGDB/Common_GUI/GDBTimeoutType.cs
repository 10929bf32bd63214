using System.Windows.Forms;
using VisualGDB.Backend.Logging;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDBExtensibility;
using VisualGDBExtensibility.VisualStudio;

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
