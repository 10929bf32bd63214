using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// Sequential layout makes field order the native layout, including padding before the 8-byte
/// Address. Reordering fields or changing their types breaks native readers.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct PropertyInfo
{
	public ItemFlags Flags;
	public uint Line, Column, Length;
	/// <summary>
	/// The MarshalAs applies to all four strings in this declaration, so each one crosses as a
	/// BSTR.
	/// </summary>
	[MarshalAs(UnmanagedType.BStr)]
	public string Name, Value, Type, Category;
	public uint Attributes;
	public ItemKind Kind;
	public ulong Address;
	public uint Size;
	public int Depth;
}
