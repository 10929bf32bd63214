using System;

/// <summary>
/// The FLASH patcher started (Started) or finished (Finished) changing the target's memory.
/// </summary>
public abstract class PatchStateEventArgs : EventArgs
{
	public class Started : PatchStateEventArgs
	{
	}

	public class Finished : PatchStateEventArgs
	{
	}
}
