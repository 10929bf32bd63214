using System;

namespace VisualGDBExtensibility.PersistentBreakpoints
{
	/// <summary>
	/// A breakpoint in a CMake script, kept in the user's debug preferences
	/// (DebugPreferencesBase.CMakeBreakpoints) between CMake debug sessions. Two breakpoints are
	/// equal when they are at the same line of the same file, so a CMakeDebugSession that ends
	/// with the breakpoints it loaded writes nothing.
	/// </summary>
	public class CMakeBreakpoint : IEquatable<CMakeBreakpoint>
	{
		public string File;
		public int Line;

		public bool Equals(CMakeBreakpoint other) => other != null && string.Equals(File, other.File, StringComparison.OrdinalIgnoreCase) && Line == other.Line;

		public override bool Equals(object obj) => Equals(obj as CMakeBreakpoint);

		public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(File ?? "") ^ Line;
	}
}
