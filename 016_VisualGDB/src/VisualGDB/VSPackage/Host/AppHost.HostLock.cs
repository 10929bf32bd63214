// Host stand-in: the IDE host program runs the package's start-up hooks once its service locator
// lock is released. This host has no such lock, so the hooks run at once.
using System;

public static partial class AppHost
{
	public static void RunOutsideLock(Action action)
	{
		action();
	}
}
