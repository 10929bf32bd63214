/*
 * Lists the orders a function tree can be sorted in, by samples or time.
 */
using System.Windows.Controls;

namespace LanlaLix.GUI
{
	public enum FunctionTreeSortMode
	{
		Unsorted,
		InclusiveThenExclusiveSamples,
		ExclusiveThenInclusiveSamples,
		ExclusiveTime,
		InclusiveTime,
		ExclusiveTimeAverage,
		InclusiveTimeAverage,
	}
}
