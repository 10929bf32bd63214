using System;
using System.Collections.Generic;

namespace ZalmeZa.Editor.Coordinates
{
	/// <summary>
	/// A zero-based line and character offset in a text document. Negative values mark an invalid
	/// position.
	/// </summary>
	public struct SourceCoordinates : IComparable<SourceCoordinates>, IEquatable<SourceCoordinates>
	{
		public int Line;
		public int CharOffset;

		public static readonly SourceCoordinates Invalid = new SourceCoordinates(-1, -1);
		public static readonly IComparer<SourceCoordinates> Comparer = Comparer<SourceCoordinates>.Default;

		public SourceCoordinates(int line, int charOffset)
		{
			Line = line;
			CharOffset = charOffset;
		}

		public bool IsValid
		{
			get { return Line >= 0 && CharOffset >= 0; }
		}

		public bool Valid
		{
			get { return IsValid; }
		}

		public SourceCoordinates WithCharOffset(int charOffset)
		{
			return new SourceCoordinates(Line, charOffset);
		}

		public SourceCoordinates WithCharDelta(int delta)
		{
			return new SourceCoordinates(Line, CharOffset + delta);
		}

		public SourceCoordinates AddChars(int count)
		{
			return WithCharDelta(count);
		}

		/// <summary>
		/// The range of length characters on this line that starts here (empty for 0).
		/// </summary>
		public SourceRange ToRange(int length = 0)
		{
			return new SourceRange(this, WithCharDelta(length));
		}

		public int CompareTo(SourceCoordinates other)
		{
			if (Line != other.Line)
				return Line.CompareTo(other.Line);
			return CharOffset.CompareTo(other.CharOffset);
		}

		public enum SpanComparisonResult
		{
			Before,
			StartsAt,
			Inside,
			EndsAt,
			After,
			//The span is empty and lies at this position
			Overlaps,
		}

		//Compares this position with the span [start, end)
		public SpanComparisonResult CompareWithTextSpan(SourceCoordinates start, SourceCoordinates end)
		{
			if (this < start)
				return SpanComparisonResult.Before;
			if (this > end)
				return SpanComparisonResult.After;
			if (start == end)
				return SpanComparisonResult.Overlaps;
			if (this == start)
				return SpanComparisonResult.StartsAt;
			if (this == end)
				return SpanComparisonResult.EndsAt;
			return SpanComparisonResult.Inside;
		}

		public bool Equals(SourceCoordinates other)
		{
			return Line == other.Line && CharOffset == other.CharOffset;
		}

		public override bool Equals(object obj)
		{
			return obj is SourceCoordinates && Equals((SourceCoordinates)obj);
		}

		public override int GetHashCode()
		{
			return Line * 397 ^ CharOffset;
		}

		public override string ToString()
		{
			return string.Format("({0}, {1})", Line + 1, CharOffset + 1);
		}

		/// <summary>
		/// The position as a user reads it, line and column counted from 1: "12:5".
		/// </summary>
		public string OneBasedText => string.Format("{0}:{1}", Line + 1, CharOffset + 1);

		public static bool operator ==(SourceCoordinates a, SourceCoordinates b) { return a.Equals(b); }
		public static bool operator !=(SourceCoordinates a, SourceCoordinates b) { return !a.Equals(b); }
		public static bool operator <(SourceCoordinates a, SourceCoordinates b) { return a.CompareTo(b) < 0; }
		public static bool operator >(SourceCoordinates a, SourceCoordinates b) { return a.CompareTo(b) > 0; }
		public static bool operator <=(SourceCoordinates a, SourceCoordinates b) { return a.CompareTo(b) <= 0; }
		public static bool operator >=(SourceCoordinates a, SourceCoordinates b) { return a.CompareTo(b) >= 0; }

		//The distance from b to a: on one line a number of characters, else a number of lines and the column of a
		public static CoordinateDelta operator -(SourceCoordinates a, SourceCoordinates b)
		{
			if (a.Line == b.Line)
				return new CoordinateDelta(0, a.CharOffset - b.CharOffset);
			return new CoordinateDelta(a.Line - b.Line, a.CharOffset);
		}

		public static SourceCoordinates operator +(SourceCoordinates a, CoordinateDelta delta)
		{
			if (delta.Lines == 0)
				return new SourceCoordinates(a.Line, a.CharOffset + delta.Chars);
			return new SourceCoordinates(a.Line + delta.Lines, delta.Chars);
		}
	}
}
