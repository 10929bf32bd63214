/*
 * Turns numbers into short human-readable text, a signed duration or a relative "ago" time, and
 * parses size strings with decimal K/M/G suffixes into byte counts.
 */
using System;
using System.Linq;

public static class Formatting2
{
	public static string FormatDuration(double seconds)
	{
		string sign = seconds >= 0d ? "+" : "-";
		double absSeconds = Math.Abs(seconds);
		// Picks the largest unit that gives at least 1 and truncates or rounds to a whole number,
		// so -90 gives "-1 minutes" and 0.0042 gives "+4 ms".
		if (absSeconds >= 60d)
			return string.Format("{0}{1} minutes", sign, (int)(absSeconds / 60d));
		if (absSeconds >= 1d)
			return string.Format("{0}{1} seconds", sign, (int)absSeconds);
		double milliseconds = absSeconds * 1000d;
		if (milliseconds >= 1d)
			return string.Format("{0}{1:N0} ms", sign, milliseconds);
		double microseconds = milliseconds * 1000d;
		if (microseconds >= 1d)
			return string.Format("{0}{1:N0} μs", sign, microseconds);
		// Zero reaches this branch and prints "+0 ns", since the sign test uses >= 0.
		double nanoseconds = microseconds * 1000d;
		return string.Format("{0}{1:N0} ns", sign, nanoseconds);
	}

	public static string FormatTimeAgo(DateTime time)
	{
		if (time == DateTime.MinValue)
			return "";
		TimeSpan elapsed = DateTime.Now - time;
		// Rounding makes 0.6 s count as 1 second. A time in the future gives a negative count and
		// returns "now".
		int seconds = (int)Math.Round(elapsed.TotalSeconds);
		if (seconds < 1)
			return "now";
		if (seconds == 1)
			return "1 second ago";
		if (seconds < 60)
			return string.Format("{0} seconds ago", seconds);
		int minutes = seconds / 60;
		if (minutes == 1)
			return string.Format("{0} minute ago", minutes);
		if (minutes < 60)
			return string.Format("{0} minutes ago", minutes);
		int hours = minutes / 60;
		if (hours == 1)
			return string.Format("{0} hour ago", hours);
		if (hours < 24)
			return string.Format("{0} hours ago", hours);
		int days = hours / 24;
		if (days == 1)
			return string.Format("{0} day ago", days);
		if (days < 30)
			return string.Format("{0} days ago", days);
		// Months are 30-day blocks and years 365-day blocks, so 360 days gives 12 months and falls
		// through. There 360 / 365 is 0, which Math.Max lifts to "1 years ago".
		int months = days / 30;
		if (months == 1)
			return string.Format("{0} month ago", months);
		if (months < 12)
			return string.Format("{0} months ago", months);
		return string.Format("{0} years ago", Math.Max(1, days / 365));
	}

	public static long ParseSize(string text)
	{
		text = text?.Trim();
		if (string.IsNullOrEmpty(text))
			return 0L;
		// Only leading digits count, so a sign or a leading non-digit leaves this empty and
		// TryParse returns 0.
		string digits = new string(text.TakeWhile(char.IsDigit).ToArray());
		long value;
		if (!long.TryParse(digits, out value))
			return 0L;
		string suffix = text.Substring(digits.Length).TrimStart();
		if (suffix.Length == 0)
			return value;
		// Only the first suffix letter matters, in either case: "12 kB" gives 12000. An unknown
		// letter returns the bare number.
		char unit = char.ToUpper(suffix[0]);
		if (unit == 'K')
			return value * 1000L;
		if (unit == 'M')
			return value * 1000000L;
		if (unit == 'G')
			return value * 1000000000L;
		return value;
	}
}
