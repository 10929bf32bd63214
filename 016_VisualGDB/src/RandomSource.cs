using System;

/// <summary>
/// The random numbers that pick which calls run the licence check.
/// </summary>
internal static class RandomSource
{
	public static readonly Random a = new Random();
}
