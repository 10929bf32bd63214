/*
 * Measures time since construction by subtracting the creation-time local clock reading from the
 * current one.
 */
using System;

public class ElapsedTimer
{
	public readonly DateTime StartTime = DateTime.Now;

	public TimeSpan Elapsed => DateTime.Now - StartTime;
	public double ElapsedMilliseconds => Elapsed.TotalMilliseconds;
	public double ElapsedSeconds => Elapsed.TotalSeconds;
}
