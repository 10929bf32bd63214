using System;

namespace GardaTec.Graphs
{
	/// <summary>
	/// A range of values on one axis. NaN at either end means "not set": a forced range of (NaN,
	/// NaN) shows all data, and (length, NaN) is a trailing window of that length ending at the
	/// newest data.
	/// </summary>
	public struct ValueRange
	{
		public readonly double Min;
		public readonly double Max;

		public ValueRange(double min, double max)
		{
			Min = min;
			Max = max;
		}

		public double StartValue => Min;
		public double EndValue => Max;

		public double Span => Max - Min;
		public double Length => Max - Min;

		/// <summary>
		/// True unless both ends are finite numbers.
		/// </summary>
		public bool IsWide => !IsFinite(Min) || !IsFinite(Max);

		/// <summary>
		/// True when the range cannot be laid out: an open end or the ends in reverse order.
		/// </summary>
		public bool IsBad => IsWide || Max < Min;

		static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

		public override string ToString() => $"[{Min}, {Max}]";
	}
}
