using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

public enum ItemFlags
{
	/// <summary>
	/// None is -1, with all bits set, so a mask test such as (flags &amp; Enabled) != 0 is true for
	/// None. Test for None by equality. The other values are single bits, but the type has no
	/// [Flags], so combinations print as plain numbers.
	/// </summary>
	None = -1, Visible = 1, Enabled = 2, Selected = 4, ReadOnly = 8, Modified = 16, Hidden = 32, Locked = 64, Expanded = 128, Pinned = 256, Temporary = 512, Deleted = 1024
}
