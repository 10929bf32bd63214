/*
 * Loads symbols for the breakpoint info's file with sharedlibrary, falling back to add-symbol-file
 * when that result is null or its e flag is false, and returns the last e flag.
 */
using System;

public partial class GdbSession : GdbDebugger
{
	public virtual bool TryLoadSymbolFile(DebugModel.BreakpointInfo info)
	{
		if (info == null || info.j == null)
			return false;

		string path = info.j.Replace('\\', '/');
		CommandResult result = this.a3("sharedlibrary " + PathUtility.i(path), new object[0]);
		if (result == null || !result.e)
		{
			result = this.a3("add-symbol-file {0}", new object[] { path });
			if (result == null)
				return false;
		}
		return result.e;
	}
}
