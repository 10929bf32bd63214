namespace SmarTTY.GUI.Backend
{
	/// <summary>
	/// Sizes for people: 1536 gives "1.5 K" (binary units).
	/// </summary>
	public static class SizeFormatter
	{
		public static string Format(long size, bool withBytesSuffix)
		{
			string[] units = { "", "K", "M", "G", "T" };
			double value = size;
			int unit = 0;
			while (value >= 1024 && unit < units.Length - 1)
			{
				value /= 1024;
				unit++;
			}
			string text = unit == 0 ? size.ToString() : string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.#} {1}", value, units[unit]);
			return withBytesSuffix ? text + (unit == 0 ? " bytes" : "B") : text;
		}

		public static string GetFileSizeString(this long size) => Format(size, false);
	}
}
