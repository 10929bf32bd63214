/*
 * Throws InvalidOperationException on request, giving callers one shared throw site.
 */
using System;

internal sealed class ThrowHelper
{
	internal static void ThrowNotSupported()
	{
		throw new InvalidOperationException();
	}
}
