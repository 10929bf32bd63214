/*
 * Holds a half-open span of text between two SourceCoordinates, which order by line and then by
 * character. The factory methods build a span from raw numbers or from a single position. The
 * tests below (validity, emptiness, containment, equality) work on the two ends as stored, without
 * putting them in order first.
 */
using System;

namespace ZalmeZa.Editor.Coordinates
{
	/// <summary>
	/// A range of text from InclusiveStart up to, but not including, ExclusiveEnd.
	/// </summary>
	public struct SourceRange : IEquatable<SourceRange>
	{
		public SourceCoordinates InclusiveStart;
		public SourceCoordinates ExclusiveEnd;

		public static readonly SourceRange Invalid = new SourceRange(SourceCoordinates.Invalid, SourceCoordinates.Invalid);
		/// <summary>
		/// Starts at the first character and ends past any real line and column, so Contains holds
		/// for any valid position before (int.MaxValue, int.MaxValue).
		/// </summary>
		public static readonly SourceRange EntireDocument = new SourceRange(new SourceCoordinates(0, 0), new SourceCoordinates(int.MaxValue, int.MaxValue));

		public SourceRange(SourceCoordinates inclusiveStart, SourceCoordinates exclusiveEnd)
		{
			InclusiveStart = inclusiveStart;
			ExclusiveEnd = exclusiveEnd;
		}

		public static SourceRange Make(int startLine, int startChar, int endLine, int endChar)
		{
			return new SourceRange(new SourceCoordinates(startLine, startChar), new SourceCoordinates(endLine, endChar));
		}

		public static SourceRange MakeSingleLine(int line, int startChar, int endChar)
		{
			return Make(line, startChar, line, endChar);
		}

		public static SourceRange MakeEmpty(SourceCoordinates position)
		{
			return new SourceRange(position, position);
		}

		/// <summary>
		/// The range with its ends swapped when it ends before it starts (a selection made
		/// backwards).
		/// </summary>
		public SourceRange OrderAscending() => ExclusiveEnd < InclusiveStart ? new SourceRange(ExclusiveEnd, InclusiveStart) : this;

		public bool IsValid
		{
			// Checks only that neither end is negative, not that the start comes before the end.
			get { return InclusiveStart.IsValid && ExclusiveEnd.IsValid; }
		}

		public bool Valid
		{
			get { return IsValid; }
		}

		public bool IsEmpty
		{
			get { return InclusiveStart == ExclusiveEnd; }
		}

		public bool IsSameLine
		{
			get { return InclusiveStart.Line == ExclusiveEnd.Line; }
		}

		/// <summary>
		/// For (2,0)-(2,5), position (2,4) is inside but (2,5) is not; an empty or reversed range
		/// contains nothing.
		/// </summary>
		public bool Contains(SourceCoordinates position)
		{
			return position >= InclusiveStart && position < ExclusiveEnd;
		}

		public bool Equals(SourceRange other)
		{
			return InclusiveStart == other.InclusiveStart && ExclusiveEnd == other.ExclusiveEnd;
		}

		public override bool Equals(object obj)
		{
			return obj is SourceRange && Equals((SourceRange)obj);
		}

		public override int GetHashCode()
		{
			return InclusiveStart.GetHashCode() * 31 ^ ExclusiveEnd.GetHashCode();
		}

		public static bool operator ==(SourceRange a, SourceRange b) { return a.Equals(b); }
		public static bool operator !=(SourceRange a, SourceRange b) { return !a.Equals(b); }

		public override string ToString()
		{
			// Each end prints one-based, so (0,4)-(0,9) reads "(1, 5) - (1, 10)".
			return InclusiveStart + " - " + ExclusiveEnd;
		}

		public SourceCoordinates Start => InclusiveStart;
		public SourceCoordinates End => ExclusiveEnd;
	}
}
