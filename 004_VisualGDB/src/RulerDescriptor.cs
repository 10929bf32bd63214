/*
 * Describes ruler tick spacing as a limit, step and digit count, and tags integer spans with an
 * enum kind.
 */
using System;


public struct SteppedRange
{
	public double Limit;
	public double Step;
	public readonly int Digits;

	public SteppedRange (double limit, double step, int digits)
	{
		Limit = limit;
		Step = step;
		Digits = digits;
	}

	public int CountRemaining (int minVisibleValue = 0)
	{
		if (minVisibleValue >= Limit)
			return 0;

		// Counts the whole steps between the minimum and the limit: limit 10, step 3 and minimum 0
		// give floor(3.33) = 3.
		return (int)Math.Floor((Limit - minVisibleValue) / Step);
	}
}

public struct EnumSpan<TEnum> where TEnum : struct, Enum
{
	public readonly TEnum Kind;
	public readonly int Start;
	public readonly int Length;

	public EnumSpan(TEnum kind, int start, int length)
	{
		Kind = kind;
		Start = start;
		Length = length;
	}

	/// <summary>
	/// Start 4 and length 3 give 7, the same bound ToString prints after the dots.
	/// </summary>
	public int End => Start + Length;
	public override string ToString()
	{
		return string.Format ("{0}..{1}: {2}", Start, Start+Length, Kind);
	}
}
