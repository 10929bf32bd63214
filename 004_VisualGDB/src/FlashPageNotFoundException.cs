using System;

/// <summary>
/// Exception indicating that a value did not match any known FLASH page.
/// </summary>
public class FlashPageNotFoundException : Exception
{
	public FlashPageNotFoundException(ulong ID) : base(string.Format("0x{0:x8} did not match any known FLASH page", ID))
	{
	}
}
