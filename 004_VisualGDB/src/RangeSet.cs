/*
 * Keeps a sorted linked list of non-overlapping integer ranges: Add walks the list and either
 * inserts the new range before the first range that starts after it ends, or merges it into the
 * first range it reaches and then absorbs any following ranges it now overlaps. ToRanges
 * separately groups an ascending sequence of integers into runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class RangeSet
{
	private readonly LinkedList<Range2> LinkedList = new LinkedList<Range2>();

	public void Add(int from, int to)
	{
		var page = new Range2(from, to);
		for (var ln = LinkedList.First; ln != null; ln = ln.Next)
		{
			if (to < ln.Value.Start)
			{
				LinkedList.AddBefore(ln, page);
				return;
			}
			// Earlier ranges all end before from, so this one overlaps or touches the new range;
			// 0..5 and 5..8 merge, but 0..4 and 5..8 stay apart. Example: with 0..4 and 10..12
			// stored, Add(3, 11) gives 0..11, which then absorbs 10..12 into 0..12.
			if (from <= ln.Value.End)
			{
				ln.Value = ln.Value.Merge(page);
				while(ln.Next != null && ln.Value.Overlaps(ln.Next.Value))
				{
					ln.Value = ln.Value.Merge(ln.Next.Value);
					LinkedList.Remove(ln.Next);
				}
				return;
			}
		}
		LinkedList.AddLast(new Range2(from, to));
	}

	public struct Range2
	{
		public int Start;
		public int End;

		public Range2(int from, int to)
		{
			Start = from;
			End = to;
		}

		public int Length => End - Start;
		public override string ToString()
		{
			return string.Format("{0}..{1}", Start, End);
		}

		public bool Overlaps(Range2 other)
		{
			return End >= other.Start && Start <= other.End;
		}

		public Range2 Merge(Range2 other)
		{
			return new Range2(Math.Min(Start, other.Start), Math.Max(End, other.End));
		}
	}

	/// <summary>
	/// Each run of consecutive values becomes a Range2 whose End is one past its last value:
	/// 1,2,3,7 gives 1..4 and 7..8. A value lower than the next expected one ends the sequence at
	/// once, without yielding the run still open.
	/// </summary>
	public static IEnumerable<Range2> ToRanges(IEnumerable<int> values)
	{
		int? startRange = null;
		int curValue = -1;
		foreach(var v in values)
		{
			if (v == curValue)
			{
				curValue = v + 1;
				continue;
			}
			if (v < curValue)
				yield break;

			if (startRange.HasValue)
				yield return new Range2(startRange.Value, curValue);

			startRange = v;
			curValue = v + 1;
		}
		if (startRange != null)
			yield return new Range2(startRange.Value, curValue);
	}

	/// <summary>
	/// The End of the first range when it starts at 0, otherwise 0.
	/// </summary>
	public int LeadingLength => LinkedList.First?.Value.Start == 0 ? LinkedList.First.Value.End : 0;

	public override string ToString()
	{
		return string.Format("({0} ranges)", LinkedList.Count);
	}
}
