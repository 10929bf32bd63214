using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// As with PropertyInfo, field order is the native layout, and the BStr attribute covers all four
/// strings.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct ItemInfo
{
	public ItemFlags Flags;
	public uint Index, Size, Handle;
	[MarshalAs(UnmanagedType.BStr)]
	public string Name, Caption, Path, Description;
	public uint State;
	public ItemKind Kind;
}
