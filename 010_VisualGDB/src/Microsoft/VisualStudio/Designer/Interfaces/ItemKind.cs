/*
 * Kinds of item stored in ItemInfo.Kind and PropertyInfo.Kind. None is 0, so a default struct
 * reads as None.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

public enum ItemKind
{
	None,
	File,
	Folder,
	Project,
	Solution,
	Reference
}
