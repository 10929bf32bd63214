using System;
using System.Diagnostics;

namespace MeldeTia.Tools
{
	public static class MiscUtils
	{
		/// <summary>
		/// Marks work that is planned but not done: a debug build run under a debugger stops there
		/// with the plan as the exception's message; elsewhere the call does nothing.
		/// </summary>
		[Conditional("DEBUG")]
		public static void ThrowPlannedExceptionIfAvailable(string plan)
		{
			if (Debugger.IsAttached)
				throw new NotImplementedException(plan);
		}
	}
}
