/*
 * Kinds of request an advanced build log sink handles; Invalid comes first, so it is the default
 * zero value.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Windows;
using VisualGDB.Add_In;
using VisualGDB.Add_In.Tool_Windows;
using VisualGDB.Backend.AdvancedBuildLogs;
using VisualGDBExtensibility;

namespace VisualGDB
{
	public enum AdvancedBuildLogSinkRequestType
	{
		Invalid,
		Build,
		Clean,
		Rebuild,
		Launch,
		Configure,
		Auxiliary,
	}
}
