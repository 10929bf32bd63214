/*
 * Bit flags that give activation reasons and can be combined, for example DirectUserRequest |
 * DelayedByDefault == 0x9.
 */
using System;

namespace GalleRio.GUI
{
	[Flags]
	public enum ActivationReasonFlags
	{
		None = 0x0,
		DirectUserRequest = 0x1,
		RequiresControlInstance = 0x2,
		ImplicitByDefault = 0x4,
		DelayedByDefault = 0x8,
	}
}
