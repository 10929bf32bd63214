using System;
using System.Linq;

namespace GardaTec.Graphs
{
	/// <summary>
	/// Snaps grid steps and axis bounds to preferred numbers: a preferred scale (e.g. 1, 2, 5 or
	/// 10) times a power of ten.
	/// </summary>
	public static class ScaleBoundsPicker
	{
		static readonly int[] DefaultScales = { 1, 2, 5, 10 };

		/// <summary>
		/// Returns the nearest preferred number at or above the value (roundUp) or at or below it.
		/// Example: 0.37 with scales 1, 2, 5, 10 gives 0.5 rounded up and 0.2 rounded down. Zero,
		/// NaN and infinite values give 0.
		/// </summary>
		public static double AlignToPreferredNumber(double value, bool roundUp, int[] preferredScales)
		{
			if (value == 0 || double.IsNaN(value) || double.IsInfinity(value))
				return 0;

			var scales = (preferredScales == null || preferredScales.Length == 0 ? DefaultScales : preferredScales).Where(s => s > 0).OrderBy(s => s).ToArray();
			if (scales.Length == 0)
				scales = DefaultScales;

			double abs = Math.Abs(value);
			double decade = Math.Pow(10, Math.Floor(Math.Log10(abs)));
			double normalized = abs / decade;
			const double tolerance = 1e-9;

			double result;
			if (roundUp)
			{
				int scale = scales.FirstOrDefault(s => s >= normalized - tolerance);
				// Past the largest scale the value moves to the smallest scale of the next decade.
				result = scale != 0 ? scale * decade : scales[0] * decade * 10;
			}
			else
			{
				int scale = scales.LastOrDefault(s => s <= normalized + tolerance);
				result = scale != 0 ? scale * decade : scales[scales.Length - 1] * decade / 10;
			}

			return Math.Sign(value) * result;
		}

		/// <summary>
		/// Widens [min, max] outwards to multiples of a preferred step of about a tenth of the span.
		/// Example: 3.2..97.5 with scales 1, 2, 5, 10 becomes 0..100. Empty or non-finite bounds are
		/// left unchanged.
		/// </summary>
		public static void PickPreferredScaleBounds(ref double min, ref double max, int[] preferredScales)
		{
			if (double.IsNaN(min) || double.IsNaN(max) || double.IsInfinity(min) || double.IsInfinity(max) || max <= min)
				return;

			double step = AlignToPreferredNumber((max - min) / 10, true, preferredScales);
			if (step <= 0)
				return;

			min = Math.Floor(min / step) * step;
			max = Math.Ceiling(max / step) * step;
		}
	}
}
