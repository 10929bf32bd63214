/*
 * Checks elapsed time against local DateTime.Now, given in milliseconds.
 */
using System;

public static class DateTimeExtensions2
{
	public static bool HasElapsed(this DateTime start, double milliseconds)
	{
		return (DateTime.Now - start).TotalMilliseconds >= milliseconds;
	}
}
