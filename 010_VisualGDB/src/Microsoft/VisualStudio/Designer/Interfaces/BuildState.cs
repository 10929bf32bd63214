using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

public enum BuildState
{
	/// <summary>
	/// Numbering starts at 1, so default(BuildState) is 0 and is not Idle. An unset field reads as
	/// no named state. The rest follow as Queued 2, Running 3, Succeeded 4, Failed 5.
	/// </summary>
	Idle = 1,
	Queued,
	Running,
	Succeeded,
	Failed
}
