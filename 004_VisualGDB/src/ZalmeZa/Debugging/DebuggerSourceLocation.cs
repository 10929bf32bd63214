using System;
using ZalmeZa.Documents;

namespace ZalmeZa.Debugging
{
	/// <summary>
	/// A source line that a debugger frame points at; Line is one-based.
	/// </summary>
	public struct DebuggerSourceLocation : IEquatable<DebuggerSourceLocation>
	{
		public readonly DocumentPath File;
		public readonly int Line;

		public DebuggerSourceLocation(DocumentPath file, int line)
		{
			File = file;
			Line = line;
		}

		public bool Equals(DebuggerSourceLocation other) => File.Equals(other.File) && Line == other.Line;
		public override bool Equals(object obj) => obj is DebuggerSourceLocation other && Equals(other);
		public override int GetHashCode() => File.GetHashCode() * 397 ^ Line;
	}
}
