using System.Globalization;

namespace MeldeTia.Tools
{
	public static class DravidorCodeConvert
	{
		/// <summary>
		/// The number with thousands separators ("1,234,567"); forceSign puts a '+' before positive numbers.
		/// </summary>
		public static string CommaSeparatedInt64(long value, bool forceSign)
		{
			string text = value.ToString("#,0", CultureInfo.InvariantCulture);
			return (forceSign && value > 0) ? "+" + text : text;
		}
	}
}
