using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Adds up the time spent in each regular expression while it is attached to
/// VisualGDB.Backend.RegularExpressionCollection (see /scanlog). Records are keyed by the pattern
/// text, so two regexes with the same pattern share one record.
/// </summary>
public class RegexProfiler
{
	readonly Dictionary<string, RegexRecord> _Records = new Dictionary<string, RegexRecord>();

	public void Record(string pattern, TimeSpan elapsed, bool matched)
	{
		lock (_Records)
		{
			if (!_Records.TryGetValue(pattern, out var record))
				_Records[pattern] = record = new RegexRecord(pattern);
			record.TotalTime += elapsed;
			record.Calls++;
			if (matched)
				record.Matches++;
		}
	}

	/// <summary>
	/// The most expensive regex comes first.
	/// </summary>
	public RegexRecord[] AllRecords
	{
		get
		{
			lock (_Records)
				return _Records.Values.OrderByDescending(r => r.TotalTime).ToArray();
		}
	}

	public class RegexRecord
	{
		public readonly string Pattern;
		public TimeSpan TotalTime;
		public int Calls;
		public int Matches;

		public RegexRecord(string pattern)
		{
			Pattern = pattern;
		}

		public override string ToString() => string.Format("{0:f0} msec, {1} calls, {2} matches: {3}", TotalTime.TotalMilliseconds, Calls, Matches, Pattern);
	}
}
