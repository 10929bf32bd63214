using System.Collections.Generic;
using System.Linq;
using Xunit;

public class RunLengthMapTests
{
	static string Describe(RunLengthMap<string> map) =>
		string.Join(" ", map.GetRuns().Select(r => string.Format("{0}+{1}={2}", r.Start, r.Length, r.Value)));

	[Fact]
	public void SettingTheKeyBeforeARunOfTheSameValueJoinsItAndKeepsTheEarlierRun()
	{
		var map = new RunLengthMap<string>();
		map.SetAt(0, "a");
		map.SetAt(5, "b");

		map.SetAt(4, "b");

		Assert.Equal("0+1=a 4+2=b", Describe(map));
	}

	[Fact]
	public void AGrowingSpanMovesTheRunsBehindItWithoutJoiningThem()
	{
		var map = new RunLengthMap<string>();
		map.SetFromPairs(new[] { 0, 1, 2, 3 }.Select(k => new KeyValuePair<int, string>(k, k < 2 ? "x" : "b")));

		// Keys 0 and 1 become three keys, the last of them without a value, so the run of "b"
		// behind them moves up by one to start at 3.
		map.ReplaceSpan(0, 2, new[] { "b", "b", null });

		Assert.Equal("0+2=b 3+2=b", Describe(map));
	}
}
