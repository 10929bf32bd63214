using System;
using System.Globalization;

namespace MeldeTia.Tools
{
	public static class NumberExtensions
	{
		public static bool IsNaN(this double value)
		{
			return double.IsNaN(value);
		}

		/// <summary>
		/// Up to 3 significant digits after scaling by a power of 1000 with its SI prefix, e.g.
		/// 0.00125 gives "1.25m" and 47000 gives "47k". Zero, NaN and infinities are shown as they are.
		/// </summary>
		public static string FormatAsEngineeringUnits(this double value)
		{
			if (value == 0 || double.IsNaN(value) || double.IsInfinity(value))
				return value.ToString(CultureInfo.InvariantCulture);
			const string prefixes = "pnum kMGT";
			int exponent = (int)Math.Floor(Math.Log10(Math.Abs(value)) / 3);
			exponent = Math.Max(-4, Math.Min(4, exponent));
			double scaled = value / Math.Pow(1000, exponent);
			// 999.7 rounds to 1000 at 3 digits: it is shown as 1k.
			if (Math.Abs(Math.Round(scaled, 2 - (int)Math.Floor(Math.Log10(Math.Abs(scaled))))) >= 1000 && exponent < 4)
				scaled = value / Math.Pow(1000, ++exponent);
			string prefix = exponent == 0 ? "" : prefixes[exponent + 4].ToString();
			return scaled.ToString("g3", CultureInfo.InvariantCulture) + prefix;
		}
	}
}
